/*
 * Code-behind for the library screen that turns pointer, wheel and keyboard input into view-model
 * commands and keeps the photo grid's scroll position in step with the view model. The handlers
 * are added on the control itself, mostly with tunnel routing, so the view sees input before the
 * child tiles do. The view re-subscribes to the LibraryViewModel's events whenever DataContext
 * changes. Scroll position is kept as a 0–1 fraction of the scrollable range, mirrored in
 * JumpScrollFraction. Jump, reveal and re-layout requests go through a versioned retry loop that
 * waits for layout. After scrolling or row changes, a posted pass activates the row view models
 * that overlap the visible band and deactivates the others.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PhotoCleaner.Avalonia.Controls;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using System.Collections.Specialized;
using System.ComponentModel;
using VM = PhotoCleaner.Avalonia.ViewModels.LibraryViewModel;

namespace PhotoCleaner.Avalonia.Views;

public partial class LibraryView : UserControl
{
    /// <summary>
    /// Each wheel notch multiplies or divides the viewer scale by ZoomStep inside these bounds, so
    /// going from 1x to the 4x cap takes ten notches (1.15^10 ≈ 4.05, clamped to 4).
    /// </summary>
    private const double MinZoom = 1d;
    private const double MaxZoom = 4d;
    private const double ZoomStep = 1.15d;
    /// <summary>
    /// Current viewer scale; it returns to 1 whenever the viewer image source changes.
    /// </summary>
    private double _zoom = 1d;
    private VM? _vm;
    /// <summary>
    /// A non-null _dragSource means a grid drag-out is armed; _dragStart is the press position in
    /// this control's coordinates.
    /// </summary>
    private Point _dragStart;
    private PhotoCleaner.Avalonia.ViewModels.LibraryPhotoViewModel? _dragSource;

    /// <summary>
    /// Armed only by a left-button press on the viewer stage, and disarmed once a drag starts or
    /// the button is released.
    /// </summary>
    private Point _viewerDragStart;
    private bool _viewerDragArmed;

    /// <summary>
    /// Each scroll request takes the next version, and pending retries carrying an older version
    /// give up, so only the latest jump or reveal takes effect.
    /// </summary>
    private int _scrollRequestVersion;

    public LibraryView()
    {
        InitializeComponent();
        PhotosItems.ItemsPanel = RowsPanelTemplate;
        PhotosItems.ItemTemplate = RowTemplate;
        FilmstripItems.ItemsPanel = FilmstripPanelTemplate;
        FilmstripItems.ItemTemplate = FilmstripItemTemplate;
        JumpBar.JumpFractionRequested += OnJumpFractionRequested;
        // The bar's height changes with its rows (the custom dates), so the spacer follows it.
        StickyFilterBar.SizeChanged += (_, _) => UpdateStickyFilterLayout();
        // LayoutUpdated already runs after a layout pass, so row activation is recomputed here
        // directly rather than posted.
        PhotosItems.LayoutUpdated += (_, _) => UpdateVisiblePhotoRows();
        ViewerImage.PropertyChanged += (_, e) =>
        {
            // A new image drops any zoom, so a zoom level does not carry over from the previous
            // photo.
            if (e.Property == global::Avalonia.Controls.Image.SourceProperty)
            {
                ResetZoom();
            }
        };

        // Tunnel routing lets the view see keys before focused children can handle them.
        AddHandler(KeyDownEvent, OnViewerKeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Records Shift on every press, even presses a child has already handled, so the view
        // model can tell a range selection from a single click.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (DataContext is VM vm)
                vm.RangeSelectModifier = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, OnTilePointerPressed, global::Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        AddHandler(PointerMovedEvent, OnTilePointerMoved, global::Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        AddHandler(PointerWheelChangedEvent, OnGridPointerWheel, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Bubble routing with handledEventsToo, so double taps are still seen after a tile has
        // handled them.
        AddHandler(DoubleTappedEvent, OnTileDoubleTapped, global::Avalonia.Interactivity.RoutingStrategies.Bubble, true);

        // On re-attach, restores the earlier position by turning the stored fraction into a row;
        // it is posted at Loaded so rows are laid out first, and a fraction of 0 (the top) needs
        // no restore.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is VM vm && vm.JumpScrollFraction > 0)
            {
                Dispatcher.UIThread.Post(() =>
                    ScrollRowIntoView(vm.RowIndexForFraction(vm.JumpScrollFraction)),
                    DispatcherPriority.Loaded);
            }
        };

        DataContextChanged += (_, _) =>
        {
            // Detaches from the previous view model before attaching to the new one, so the old
            // model's events no longer reach this view.
            if (_vm is not null)
            {
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.RevealPhotoRequested -= OnRevealPhotoRequested;
                _vm.RevealRowRequested -= OnRevealRowRequested;
                _vm.JumpToRowRequested -= OnJumpToRowRequested;
                _vm.RowLayoutInvalidated -= OnRowLayoutInvalidated;
                _vm.Rows.CollectionChanged -= OnRowsCollectionChanged;
            }

            _vm = DataContext as VM;
            if (_vm is not null)
            {
                _vm.PropertyChanged += OnVmPropertyChanged;
                _vm.RevealPhotoRequested += OnRevealPhotoRequested;
                _vm.RevealRowRequested += OnRevealRowRequested;
                _vm.JumpToRowRequested += OnJumpToRowRequested;
                _vm.RowLayoutInvalidated += OnRowLayoutInvalidated;
                _vm.Rows.CollectionChanged += OnRowsCollectionChanged;
            }
        };
    }

    private void OnRowsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ScheduleVisiblePhotoRowUpdate();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // Focus is posted so it runs after the visibility change is applied, letting arrow, Delete
        // and Escape keys reach the viewer.
        if (e.PropertyName == nameof(VM.ViewerVisible) && _vm.ViewerVisible)
        {
            Dispatcher.UIThread.Post(() => ViewerOverlayGrid.Focus());
        }
    }

    private void OnViewerKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not VM vm)
        {
            return;
        }

        // Ctrl+A selects every photo unless a TextBox has focus, where it keeps its usual text
        // meaning.
        if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            if (focused is not TextBox)
            {
                vm.SelectAllCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // With the viewer closed, only Delete is handled, and only while the main content shows
        // and selection mode is on; other keys pass through.
        if (!vm.ViewerVisible)
        {
            if (e.Key == Key.Delete && vm.MainContentVisible && vm.SelectionMode)
            {
                vm.RequestDeleteSelectionCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        switch (e.Key)
        {
            // Arrow keys are marked handled even at the first or last photo, so they never move
            // focus or scroll the grid behind the viewer.
            case Key.Left:
                if (vm.ViewerPrevCommand.CanExecute(null))
                {
                    vm.ViewerPrevCommand.Execute(null);
                }
                e.Handled = true;
                break;
            case Key.Right:
                if (vm.ViewerNextCommand.CanExecute(null))
                {
                    vm.ViewerNextCommand.Execute(null);
                }
                e.Handled = true;
                break;
            case Key.Delete:
                vm.ViewerDeleteCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape:
                vm.CloseViewerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Space:
                // Space toggles selection of the photo shown in the viewer, not of a grid tile.
                vm.ToggleSelectionCommand.Execute(vm.ViewerPhoto);
                e.Handled = true;
                break;
        }
    }

    private void ResetZoom()
    {
        _zoom = 1d;
        ViewerImage.RenderTransform = null;
    }

    private void OnImagePointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not global::Avalonia.Controls.Image image ||
            image.Bounds.Width <= 0 ||
            image.Bounds.Height <= 0)
        {
            return;
        }

        var position = e.GetPosition(image);
        // Up-scroll multiplies by 1.15 and down-scroll divides, clamped to 1–4; the origin is chosen
        // so the spot under the pointer keeps its on-screen place while scaling. From 1x, a pointer
        // at (200,100) on a 400×400 image gives origin (0.5,0.25).
        var previous = _zoom;
        _zoom = Math.Clamp(_zoom * (e.Delta.Y > 0 ? ZoomStep : 1d / ZoomStep), MinZoom, MaxZoom);
        if (_zoom > MinZoom)
        {
            var origin = previous > MinZoom
                ? image.RenderTransformOrigin.ToPixels(image.Bounds.Size)
                : position;
            var screenX = origin.X + (position.X - origin.X) * previous;
            var screenY = origin.Y + (position.Y - origin.Y) * previous;
            image.RenderTransformOrigin = new RelativePoint(
                (screenX - position.X * _zoom) / (1d - _zoom) / image.Bounds.Width,
                (screenY - position.Y * _zoom) / (1d - _zoom) / image.Bounds.Height,
                RelativeUnit.Relative);
        }
        // At the minimum scale the transform is removed rather than left as an identity scale.
        image.RenderTransform = _zoom <= MinZoom ? null : new ScaleTransform(_zoom, _zoom);
        e.Handled = true;
    }

    private void OnImageDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is VM vm)
        {
            vm.ViewerOpenCommand.Execute(null);
        }
    }

    private void OnViewerStagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        _viewerDragArmed = point.Properties.IsLeftButtonPressed;
        _viewerDragStart = point.Position;
    }

    private async void OnViewerStagePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_viewerDragArmed)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            _viewerDragArmed = false;
            return;
        }

        var delta = point.Position - _viewerDragStart;
        // 36 is the squared distance, so a drag starts only after the pointer has moved 6 units
        // from the press.
        if (delta.X * delta.X + delta.Y * delta.Y < 36)
        {
            return;
        }

        // Disarmed before the awaits, so move events during the async drag cannot start a second
        // one.
        _viewerDragArmed = false;
        if (DataContext is not VM vm || vm.ViewerPhoto is null)
        {
            return;
        }

        var data = await FileDragOutHelper.CreateFileDropAsync(TopLevel.GetTopLevel(this), vm.DragFilePaths(vm.ViewerPhoto));
        if (data is not null)
        {
            await FileDragOutHelper.DoFileDragDropAsync(e, data);
        }
    }

    private void OnGridPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (DataContext is not VM vm
            || !vm.MainContentVisible
            || vm.ViewerVisible)
        {
            return;
        }

        // Ctrl+wheel resizes the grid instead of scrolling: scroll up passes -1 and scroll down
        // passes +1.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            vm.ZoomGrid(e.Delta.Y > 0 ? -1 : 1);
            e.Handled = true;
            return;
        }

        // Scrolls 72 units per wheel delta, clamped to the scrollable range; for example, offset
        // 100 with delta.Y 1 gives 28. When nothing can scroll, the event is left unhandled.
        var vertical = PhotoScroll.Extent.Height - PhotoScroll.Viewport.Height;
        if (vertical <= 0)
        {
            return;
        }

        PhotoScroll.Offset = new Vector(
            PhotoScroll.Offset.X,
            Math.Clamp(PhotoScroll.Offset.Y - e.Delta.Y * 72d, 0, vertical));
        e.Handled = true;
    }

    private void OnPhotoScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not VM vm)
        {
            return;
        }

        // Keeps the stored fraction in step with the real offset; re-attach and row re-layout
        // restore position from this value.
        vm.JumpScrollFraction = FractionForPhotoScrollOffset(PhotoScroll.Offset.Y);
        UpdateStickyFilterLayout();
        ScheduleVisiblePhotoRowUpdate();
    }

    private double PhotoScrollableRange(out bool ready)
    {
        var range = PhotoScroll.Extent.Height - PhotoScroll.Viewport.Height;
        // A range of 1 or less counts as not ready, meaning the content is unmeasured or fits the
        // viewport; both fraction conversions then yield 0.
        ready = range > 1d;
        return range;
    }

    private double PhotoScrollOffsetForFraction(double fraction, out bool ready)
    {
        var range = PhotoScrollableRange(out ready);
        if (!ready)
        {
            return 0;
        }

        return fraction * range;
    }

    private double FractionForPhotoScrollOffset(double offset)
    {
        var range = PhotoScrollableRange(out var ready);
        if (!ready)
        {
            return 0;
        }

        // For example, offset 250 over a range of 1000 gives 0.25.
        return Math.Clamp(offset / range, 0, 1);
    }

    private void ScheduleVisiblePhotoRowUpdate()
    {
        // Loaded priority runs the update after pending layout, so the row bounds are current.
        Dispatcher.UIThread.Post(UpdateVisiblePhotoRows, DispatcherPriority.Loaded);
    }

    private void UpdateVisiblePhotoRows()
    {
        if (!PhotoScroll.IsEffectivelyVisible)
        {
            return;
        }

        var viewportBounds = GlobalBounds(PhotoScroll);
        if (viewportBounds is null)
        {
            return;
        }

        var viewportTop = viewportBounds.Value.Y;
        // The sticky occluder hides the top of the viewport, so the visible band's top moves down
        // to the occluder's bottom, never past the viewport's bottom.
        if (StickyFilterOccluder?.IsEffectivelyVisible == true)
        {
            var occluderBounds = GlobalBounds(StickyFilterOccluder);
            if (occluderBounds is not null)
            {
                viewportTop = Math.Max(
                    viewportTop,
                    Math.Min(viewportBounds.Value.Bottom, occluderBounds.Value.Bottom));
            }
        }

        foreach (var rowControl in PhotosItems.GetVisualDescendants().OfType<LibraryPhotoRowControl>())
        {
            if (rowControl.DataContext is not LibraryPhotoRowViewModel rowVm)
            {
                continue;
            }

            var rowBounds = GlobalBounds(rowControl);
            // Only vertical overlap with [viewportTop, viewport bottom) counts; a row with no
            // bounds is treated as not visible and deactivated.
            var visible = rowBounds is not null
                          && rowBounds.Value.Bottom > viewportTop
                          && rowBounds.Value.Y < viewportBounds.Value.Bottom;
            if (visible)
            {
                rowVm.Activate();
            }
            else
            {
                rowVm.Deactivate();
            }
        }
    }

    private static Rect? GlobalBounds(Control control)
    {
        // Returns the control's rectangle as an axis-aligned box in transformed coordinates, or
        // null when Avalonia gives no transformed bounds.
        var transformed = control.GetTransformedBounds();
        if (transformed is null)
        {
            return null;
        }

        var bounds = new Rect(control.Bounds.Size);
        return bounds.TransformToAABB(transformed.Value.Transform);
    }

    private void UpdateStickyFilterLayout()
    {
        if (StickyFilterBar is null)
        {
            return;
        }

        // The bar slides up as the grid scrolls: its top margin is 150 at offset 0, 50 at offset
        // 100, and 0 from offset 150 on, where it sticks. The occluder gets the same margin so
        // both stay aligned.
        var progress = Math.Max(0, 150d - PhotoScroll.Offset.Y);
        // The bar's height plus 18 units sizes both the view model's spacer and the occluder.
        var barHeight = StickyFilterBar.Bounds.Height + 18;
        if (DataContext is VM vm)
        {
            vm.UpdateFilterSpacerHeight(barHeight);
        }
        StickyFilterBar.Margin = new Thickness(0, progress, 84, 0);
        if (StickyFilterOccluder is not null)
        {
            StickyFilterOccluder.Margin = new Thickness(0, progress, 84, 0);
            StickyFilterOccluder.Height = barHeight;
        }
    }

    private void OnJumpFractionRequested(object? sender, double fraction)
    {
        if (DataContext is not VM vm)
        {
            return;
        }

        // The view model first converts the timeline fraction into a row fraction, and the new
        // version cancels any retry still pending.
        var request = ++_scrollRequestVersion;
        var row = vm.RowFractionForTimelineFraction(fraction);
        ScrollToFraction(row, request, 0);
    }

    private void OnJumpToRowRequested(int rowIndex)
    {
        ScrollRowIntoView(rowIndex);
    }

    private void OnRevealRowRequested(int rowIndex)
    {
        ScrollRowIntoView(rowIndex);
    }

    private void OnRowLayoutInvalidated()
    {
        if (DataContext is not VM vm)
        {
            return;
        }

        // The row is fixed from the current fraction before posting, so the same row is restored
        // after re-layout changes the extent.
        var row = vm.RowIndexForFraction(vm.JumpScrollFraction);
        Dispatcher.UIThread.Post(() => ScrollRowIntoView(row), DispatcherPriority.Loaded);
    }

    private void ScrollRowIntoView(int rowIndex)
    {
        var request = ++_scrollRequestVersion;
        ScrollRowIntoView(rowIndex, request, 0);
    }

    private void ScrollRowIntoView(int rowIndex, int request, int attempt)
    {
        // Stale requests and out-of-range indexes are ignored; with no rows, every index is
        // rejected.
        if (request != _scrollRequestVersion || rowIndex < 0 || rowIndex >= GridRowCount())
        {
            return;
        }

        var count = GridRowCount();
        // Rows map linearly, so with 100 rows, row 33 gives 33/99 ≈ 0.333; a single row gives 0.
        var fraction = count <= 1 ? 0 : rowIndex / (double)(count - 1);
        // ScrollIntoView runs only when the offset was set on this call; if the scroll is
        // deferred, the retries set only the offset.
        if (!ScrollToFraction(fraction, request, attempt))
        {
            return;
        }

        PhotosItems.ScrollIntoView(rowIndex);
    }

    private bool ScrollToFraction(double fraction, int request, int attempt)
    {
        if (request != _scrollRequestVersion)
        {
            return false;
        }

        // NaN becomes 0, and other values are clamped to 0–1.
        fraction = double.IsNaN(fraction) ? 0 : Math.Clamp(fraction, 0, 1);
        var offset = PhotoScrollOffsetForFraction(fraction, out var ready);

        // While there is no scrollable range, retries up to 12 times at Loaded priority. The last
        // attempt leaves the offset unchanged but still stores the fraction and returns true.
        if (!ready && attempt < 12)
        {
            Dispatcher.UIThread.Post(() => ScrollToFraction(fraction, request, attempt + 1), DispatcherPriority.Loaded);
            return false;
        }

        if (ready)
        {
            PhotoScroll.Offset = new Vector(PhotoScroll.Offset.X, offset);
            ScheduleVisiblePhotoRowUpdate();
        }

        // The fraction is stored even when no offset could be applied, so a later restore can use
        // it.
        if (DataContext is VM vm)
        {
            vm.JumpScrollFraction = fraction;
        }

        return true;
    }

    private int GridRowCount() =>
        DataContext is VM vm
            ? vm.Rows.Count
            : 0;

    private void OnGroupsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is VM vm)
        {
            // Every resize of the groups area reports its new width to the view model.
            vm.UpdateGridWidth(e.NewSize.Width);
        }
    }

    private void OnRevealPhotoRequested(string filePath)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Posted so newly created tiles exist; if no tile for that path has a control in this
            // view, nothing scrolls.
            var tile = this.GetVisualDescendants()
                .OfType<Control>()
                .FirstOrDefault(c => c.DataContext is PhotoTileViewModel t && t.Photo.FilePath == filePath);
            tile?.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Walks up the visual parents from the event source to the nearest element whose DataContext
    /// is a tile.
    /// </summary>
    private static PhotoTileViewModel? TileUnderPointer(object? source)
    {
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual.DataContext is PhotoTileViewModel tile)
            {
                return tile;
            }
        }

        return null;
    }

    private static LibraryPhotoViewModel? PhotoUnderPointer(object? source)
    {
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual.DataContext is LibraryPhotoViewModel photo)
            {
                return photo;
            }
        }

        return null;
    }

    private void OnTilePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            _dragSource = null;
            return;
        }

        // Prefers the tile's photo, else a photo view model found in the source's parents; when
        // the press was not on a photo, the drag is not armed.
        _dragSource = TileUnderPointer(e.Source)?.Photo
                      ?? PhotoUnderPointer(e.Source);
        _dragStart = point.Position;
    }

    private async void OnTilePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragSource is null)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            _dragSource = null;
            return;
        }

        var delta = point.Position - _dragStart;
        if (delta.X * delta.X + delta.Y * delta.Y < 36)
        {
            return;
        }

        // The armed photo is copied and cleared before the awaits, so only one drag starts per
        // press.
        var sourcePhoto = _dragSource;
        _dragSource = null;
        if (DataContext is not VM vm)
        {
            return;
        }

        var data = await FileDragOutHelper.CreateFileDropAsync(
            TopLevel.GetTopLevel(this),
            vm.DragFilePaths(sourcePhoto));
        if (data is not null)
        {
            await FileDragOutHelper.DoFileDragDropAsync(e, data);
        }
    }

    private void OnTileDoubleTapped(object? sender, TappedEventArgs e)
    {
        var tile = TileUnderPointer(e.Source);
        if (tile is null)
        {
            return;
        }

        if (DataContext is VM vm)
        {
            // Marked handled only when a view model is present, which stops the double tap from
            // bubbling further.
            vm.ForceOpenViewerCommand.Execute(tile);
            e.Handled = true;
        }
    }

    private async void OnCopyPathClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not VM vm || vm.ViewerPhoto is null)
        {
            return;
        }

        // With no top level or clipboard, nothing is copied.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(vm.ViewerPhoto.FilePath);
        }
    }
}
