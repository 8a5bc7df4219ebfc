/*
 * Routes keyboard, wheel and pointer input from the photo grid and the full-screen viewer to
 * commands and methods on RecentSyncViewModel. The constructor registers most handlers with tunnel
 * routing, so they run before child controls see the event. A left press records a drag source and
 * a start point, and moving more than 6 px starts a file drag-out through FileDragOutHelper.
 * Viewer zoom is a ScaleTransform on ViewerImage anchored at the pointer, and it is reset whenever
 * the image source changes. Changes to the view model's MainContentVisible save the ancestor
 * ScrollViewer's vertical offset when the grid hides and restore it when the grid returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using System;
using System.Linq;

namespace PhotoCleaner.Avalonia.Views;

public partial class RecentSyncView : UserControl
{
    /// <summary>
    /// Each wheel notch multiplies or divides the scale by 1.15. From 1.0, ten notches give 1.15^10
    /// ≈ 4.05, which the clamp caps at 4.0.
    /// </summary>
    private const double MinZoom = 1.0;
    private const double MaxZoom = 4.0;
    private const double ZoomStep = 1.15;

    /// <summary>
    /// Current viewer scale. The wheel handler and ResetZoom both read and write it.
    /// </summary>
    private double _zoom = MinZoom;

    private RecentSyncViewModel? _vm;
    private Point _dragStart;
    /// <summary>
    /// Photo captured on a left press. A non-null value means a grid drag-out is pending; it is
    /// cleared when the drag starts or the button is no longer held.
    /// </summary>
    private SyncedPhotoViewModel? _dragSource;

    // viewer zoom 拖曳
    private Point _viewerDragStart;
    /// <summary>
    /// Set on a left press on the viewer stage and cleared on release or on the first move past the
    /// threshold, so one press starts at most one drag.
    /// </summary>
    private bool _viewerDragArmed;

    // 在 viewer 模式期間記錄 scroll offset，避免 DataTemplates 重建後失去捲動位置
    private double _savedScrollOffsetY;

    public RecentSyncView()
    {
        // Must run first, because ViewerImage and the other named controls used below are assigned
        // here.
        InitializeComponent();

        // Session groups (header and tiles) and the viewer's filmstrip are built in code.
        SessionsList.ItemsPanel = SpacedPanelTemplate;
        SessionsList.ItemTemplate = new FuncDataTemplate<SyncSessionViewModel>((_, _) => (Control)XamlClosure_18.Build_2(this));
        Filmstrip.ItemsPanel = new FuncTemplate<Panel?>(BuildRecentItemsPanel);
        Filmstrip.ItemTemplate = new FuncDataTemplate<SyncedPhotoViewModel>((_, _) => BuildRecentPhotoTile());

        // viewer 影像換了就把 zoom 歸零（否則帶著上一張的縮放狀態）
        ViewerImage.PropertyChanged += (_, e) =>
        {
            if (e.Property == Image.SourceProperty)
            {
                ResetZoom();
            }
        };

        // ── Viewer 鍵盤快捷鍵 ───────────────────────────────────────────────────
        // 用 Tunnel 攔截，確保焦點在子控制項時仍能先收到
        AddHandler(InputElement.KeyDownEvent, OnViewerKeyDown, RoutingStrategies.Tunnel);

        // ── 追蹤 Shift 鍵狀態 ─────────────────────────────────────────────────
        // Tunnel：在子元素處理之前先記錄 Shift 狀態
        AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Records Shift before any child handler runs, so the view model already knows the
            // modifier when the click reaches a tile.
            if (DataContext is RecentSyncViewModel vm)
            {
                vm.RangeSelectModifier = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // ── 拖曳檔案到其他 App ────────────────────────────────────────────────
        // Tunnel 並包含已 handled 的事件，確保子元素處理前就記錄拖曳來源
        AddHandler(InputElement.PointerPressedEvent, OnTilePointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Including handled events lets press and move tracking work even when a child control
        // marks the pointer event handled.
        AddHandler(InputElement.PointerMovedEvent, OnTilePointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);

        // ── Ctrl + 滾輪調整格子數 ─────────────────────────────────────────────
        // 用 Tunnel 在最外層攔截。
        AddHandler(InputElement.PointerWheelChangedEvent, OnGridPointerWheel, RoutingStrategies.Tunnel, handledEventsToo: false);

        // ── 隨 DataContext 變換，自動掛鉤 / 解除 ViewModel 的 PropertyChanged 監聽 ──
        DataContextChanged += (_, _) =>
        {
            // Detaches from the previous view model so its property changes no longer reach this
            // view.
            if (_vm is not null)
                _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as RecentSyncViewModel;
            if (_vm is not null)
                _vm.PropertyChanged += OnVmPropertyChanged;
        };
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm is null)
            return;
        // Posting defers focus until after the current dispatch, once the overlay has been shown,
        // so later key presses route through it.
        if (e.PropertyName == nameof(RecentSyncViewModel.ViewerVisible) && _vm.ViewerVisible)
        {
            // 等待一次 Dispatch 再把焦點交給 viewer
            Dispatcher.UIThread.Post(() => ViewerOverlayGrid.Focus());
        }

        if (e.PropertyName != nameof(RecentSyncViewModel.MainContentVisible))
            return;

        // Saved before the grid is hidden. If no ScrollViewer is found, 0 is stored and the later
        // restore does nothing.
        if (!_vm.MainContentVisible)
        {
            // 即將進入 viewer：記住目前捲動位置
            _savedScrollOffsetY = FindScroll()?.Offset.Y ?? 0;
        }
        else
        {
            // 回到主畫面：等 DataTemplates 重建完成後還原位置
            RestoreScrollOffset(_savedScrollOffsetY, 0);
        }
    }

    /// <summary>在 visual tree 的祖先中找第一個 ScrollViewer。</summary>
    private ScrollViewer? FindScroll()
    {
        // Searches ancestors rather than descendants, so this finds the ScrollViewer that hosts
        // this whole view.
        return this.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();
    }

    /// <summary>
    /// 非同步還原 scroll offset，最多嘗試 10 次。
    /// DataTemplates 重建需要一個 layout pass 才真正撐開 ScrollViewer 的 extent，
    /// 所以用 Loaded 優先度確保在所有非同步 layout 之後執行。
    /// </summary>
    private void RestoreScrollOffset(double target, int attempt)
    {
        // A target of 0 or less means nothing to restore. The cap allows attempts 0 through 9, so
        // at most ten posts are made if the extent never grows.
        if (target <= 0 || attempt >= 10)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            var scroll = FindScroll();
            if (scroll is null)
                return;

            // The ScrollViewer limits the offset to its current extent, so while the content is
            // still short, Y stays below the target.
            scroll.Offset = new global::Avalonia.Vector(scroll.Offset.X, target);

            // 若還原後位置仍不符（extent 尚未撐開），繼續嘗試
            if (scroll.Offset.Y < target - 1.0)
                RestoreScrollOffset(target, attempt + 1);
        }, DispatcherPriority.Loaded);
    }

    // ── 鍵盤處理 ─────────────────────────────────────────────────────────────────

    private void OnViewerKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not RecentSyncViewModel vm)
            return;

        // Ctrl+A ─ 全選（焦點不在輸入欄時）
        if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var topLevel = TopLevel.GetTopLevel(this);
            var focusedControl = topLevel?.FocusManager?.GetFocusedElement();
            // When a TextBox has focus, Ctrl+A is left alone so it keeps selecting the box's text.
            if (focusedControl is not TextBox)
            {
                vm.SelectAllCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Outside the viewer, only Ctrl+A and Delete are handled here. Every other key passes
        // through to children.
        if (!vm.ViewerVisible)
        {
            // 無 viewer 時 Delete 支援批次刪除選取
            if (e.Key == Key.Delete && vm.MainContentVisible && vm.SelectionMode)
            {
                vm.RequestDeleteSelectionCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        switch (e.Key)
        {
            case Key.Left:
                // The key is marked handled even when the command cannot execute, so later
                // handlers never receive the arrow.
                if (vm.ViewerPrevCommand.CanExecute(null))
                    vm.ViewerPrevCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.Right:
                if (vm.ViewerNextCommand.CanExecute(null))
                    vm.ViewerNextCommand.Execute(null);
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
                // Space toggles the selection of the photo currently shown in the viewer.
                vm.ToggleSelectionCommand.Execute(vm.ViewerPhoto);
                e.Handled = true;
                break;
        }
    }

    private void ResetZoom()
    {
        _zoom = MinZoom;
        // Removing the transform rather than setting scale 1 leaves the image exactly
        // untransformed.
        ViewerImage.RenderTransform = null;
    }

    private void OnImagePointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not Image image)
            return;

        var bounds = image.Bounds;
        // An image that is not laid out yet would divide by zero when the origin is computed
        // below.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        var pointer = e.GetPosition(image);
        // For example, a wheel-up at 1.0 gives 1.15. A wheel-down at 1.0 gives about 0.87, which
        // is clamped back to 1.0.
        _zoom = Math.Clamp(_zoom * (e.Delta.Y > 0 ? ZoomStep : 1 / ZoomStep), MinZoom, MaxZoom);

        // The origin is the pointer as a fraction of the image size, so scaling happens around the
        // cursor. For example, (300, 200) in a 600×400 image gives (0.5, 0.5).
        image.RenderTransformOrigin = new global::Avalonia.RelativePoint(pointer.X / bounds.Width, pointer.Y / bounds.Height, global::Avalonia.RelativeUnit.Relative);
        // At the minimum, the transform is dropped entirely instead of being kept at scale 1.
        image.RenderTransform = _zoom <= MinZoom ? null : new ScaleTransform(_zoom, _zoom);
        e.Handled = true;
    }

    private void OnImageDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is RecentSyncViewModel vm)
            vm.ViewerOpenCommand.Execute(null);
    }

    // ── Viewer zoom 拖曳 ──────────────────────────────────────────────────────

    private void OnViewerStagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var pt = e.GetCurrentPoint(this);
        _viewerDragArmed = pt.Properties.IsLeftButtonPressed;
        _viewerDragStart = pt.Position;
        // 不 handle，讓其他處理器仍能收到
    }

    private async void OnViewerStagePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_viewerDragArmed)
            return;

        var pt = e.GetCurrentPoint(this);
        if (!pt.Properties.IsLeftButtonPressed)
        {
            _viewerDragArmed = false;
            return;
        }

        var diff = pt.Position - _viewerDragStart;
        // Comparing the squared distance with 36 is the same as a 6 px radius without a square
        // root. A move of (4, 4) gives 32 and waits; a move of (5, 4) gives 41 and drags.
        if (diff.X * diff.X + diff.Y * diff.Y < 36) // 6px 門檻
            return;

        // Disarmed before the awaits, so moves during the drag operation cannot start a second
        // one.
        _viewerDragArmed = false;

        if (DataContext is not RecentSyncViewModel vm)
            return;

        var photo = vm.ViewerPhoto;
        if (photo is null)
            return;

        var paths = vm.DragFilePaths(photo);
        // A null result skips the drag, so nothing happens.
        var data = await FileDragOutHelper.CreateFileDropAsync(TopLevel.GetTopLevel(this), paths);
        if (data is not null)
            await FileDragOutHelper.DoFileDragDropAsync(e, data);
    }

    private void OnGridPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;
        if (DataContext is not RecentSyncViewModel vm || !vm.MainContentVisible || vm.ViewerVisible)
            return;

        // Wheel-up passes -1 and wheel-down passes +1. This only happens while the grid is shown
        // and the viewer is closed.
        vm.ZoomGrid(e.Delta.Y > 0 ? -1 : +1);
        e.Handled = true;
    }

    private void OnGroupsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is RecentSyncViewModel vm)
            vm.UpdateGridWidth(e.NewSize.Width);
    }

    /// <summary>沿 visual tree 往上找最近一個 DataContext 為 tile 的元素。</summary>
    private static SyncPhotoTileViewModel? TileUnderPointer(object? source)
    {
        // Walks up from the event source and returns the nearest tile. It returns null if the
        // source is not a Visual or no ancestor is bound to a tile.
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual.DataContext is SyncPhotoTileViewModel tile)
                return tile;
        }
        return null;
    }

    private static SyncedPhotoViewModel? PhotoUnderPointer(object? source)
    {
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual.DataContext is SyncedPhotoViewModel photo)
                return photo;
        }
        return null;
    }

    private void OnTilePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var pt = e.GetCurrentPoint(this);
        // Prefers the tile's Photo and falls back to an element bound directly to a
        // SyncedPhotoViewModel. A non-left press clears any pending drag.
        _dragSource = pt.Properties.IsLeftButtonPressed
            ? TileUnderPointer(e.Source)?.Photo ?? PhotoUnderPointer(e.Source)
            : null;
        _dragStart = pt.Position;
        // 故意不 handle
    }

    private async void OnTilePointerMoved(object? sender, PointerEventArgs e)
    {
        // The local copy keeps the photo after the field is cleared once the threshold is passed.
        var source = _dragSource;
        if (source is null)
            return;
        var pt = e.GetCurrentPoint(this);
        if (!pt.Properties.IsLeftButtonPressed)
        {
            _dragSource = null;
            return;
        }

        var diff = pt.Position - _dragStart;
        if (diff.X * diff.X + diff.Y * diff.Y < 36) // 6px threshold
            return;

        _dragSource = null;

        if (DataContext is not RecentSyncViewModel vm)
            return;

        var paths = vm.DragFilePaths(source);
        var data = await FileDragOutHelper.CreateFileDropAsync(TopLevel.GetTopLevel(this), paths);
        if (data is not null)
            await FileDragOutHelper.DoFileDragDropAsync(e, data);
    }

    private void OnTileDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Uses the sender's own DataContext rather than walking the tree, so only a control bound
        // directly to a tile opens the viewer.
        if (sender is Control control && control.DataContext is SyncPhotoTileViewModel tile &&
            DataContext is RecentSyncViewModel vm)
            vm.ForceOpenViewerCommand.Execute(tile);
    }

    private async void OnCopyPathClick(object? sender, RoutedEventArgs e)
    {
        // Only the photo shown in the viewer is copied. Nothing happens if there is no viewer
        // photo or no clipboard.
        if (DataContext is not RecentSyncViewModel vm || vm.ViewerPhoto is not { } photo)
            return;
        var cb = TopLevel.GetTopLevel(this)?.Clipboard;
        if (cb is not null)
            await cb.SetTextAsync(photo.FilePath);
    }
}
