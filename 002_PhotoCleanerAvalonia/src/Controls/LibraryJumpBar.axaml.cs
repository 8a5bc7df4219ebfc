/*
 * Code-behind for the jump bar, which draws a track, a thumb, year ticks and a month chip from a
 * LibraryViewModel and turns pointer input into jump requests. Attach follows DataContext and
 * subscribes to the view model, so changes to its marks or to the fraction, month label or scale
 * version properties trigger Redraw, as do size changes. A left press on the track or the scale
 * captures the pointer, and every press or drag move turns the vertical position into a 0–1
 * fraction. It then moves the thumb at once and raises JumpFractionRequested, until release or
 * capture loss ends the drag.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Controls;

public partial class LibraryJumpBar : UserControl
{
    private const double ThumbSize = 16;
    private LibraryViewModel? _vm;
    private bool _dragging;

    public LibraryJumpBar()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as LibraryViewModel);
        SizeChanged += (_, _) => Redraw();
    }

    /// <summary>
    /// Carries a fraction already clamped to 0–1; the control only moves its thumb and leaves the
    /// jump itself to the handler.
    /// </summary>
    public event EventHandler<double>? JumpFractionRequested;

    public void SetThumbFraction(double fraction)
    {
        LayoutThumb(Normalize(fraction));
    }

    /// <summary>
    /// Unhooks the previous view model before hooking the new one, so a replaced DataContext stops
    /// driving redraws; null leaves nothing subscribed.
    /// </summary>
    private void Attach(LibraryViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.JumpMarks.CollectionChanged -= OnJumpMarksChanged;
        }

        _vm = vm;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.JumpMarks.CollectionChanged += OnJumpMarksChanged;
        }

        Redraw();
    }

    private void OnJumpMarksChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LibraryViewModel.JumpTimelineFraction)
            or nameof(LibraryViewModel.CurrentJumpMonthLabel)
            or nameof(LibraryViewModel.JumpScaleVersion))
            Redraw();
    }

    /// <summary>
    /// NaN becomes 0 and other values are clamped, so 1.3 gives 1 and -0.2 gives 0.
    /// </summary>
    private static double Normalize(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
    /// <summary>
    /// Travel range of the thumb's top edge, so fraction 1 puts its bottom at the canvas bottom:
    /// height 216 gives 200, and fraction 0.25 puts the top at 50. The floor of 1 keeps the range
    /// positive on a very short canvas.
    /// </summary>
    private double UsableHeight => Math.Max(1, TrackCanvas.Bounds.Height - ThumbSize);

    private void LayoutThumb(double fraction)
    {
        Canvas.SetLeft(Thumb, Math.Max(0, (TrackCanvas.Bounds.Width - ThumbSize) / 2));
        Canvas.SetTop(Thumb, fraction * UsableHeight);
    }

    private void Redraw()
    {
        // Skipped until both canvases have a height; the SizeChanged handler redraws once layout
        // gives them one.
        if (_vm is null || TrackCanvas.Bounds.Height <= 0 || ScaleCanvas.Bounds.Height <= 0) return;
        TrackLine.Height = TrackCanvas.Bounds.Height;
        Canvas.SetLeft(TrackLine, Math.Max(0, (TrackCanvas.Bounds.Width - 3) / 2));
        LayoutThumb(Normalize(_vm.JumpTimelineFraction));
        RedrawScale();
    }

    private void RedrawScale()
    {
        ScaleCanvas.Children.Clear();
        if (_vm is null) return;
        var height = ScaleCanvas.Bounds.Height;
        var labelBrush = this.FindResource("TextDim") as IBrush ?? Brushes.Gray;
        var tickBrush = this.FindResource("BorderCol") as IBrush ?? Brushes.Gray;
        // Sorted so that First and Last are the two ends of the timeline.
        var marks = _vm.JumpMarks.OrderBy(m => m.Fraction).ToList();
        if (marks.Count == 0) return;

        // Keep endpoints plus a few spaced labels.
        var keep = new System.Collections.Generic.HashSet<LibraryJumpMarkViewModel> { marks.First(), marks.Last() };
        // Sorting computes every distance before any Add, so each distance is taken to the
        // endpoints only. For 0, 0.1, 0.4, 0.5, 0.6, 0.9, 1 this keeps 0.5, 0.4, 0.6 and 0.1,
        // since the stable sort keeps 0.1 ahead of the tied 0.9.
        foreach (var candidate in marks.Skip(1).Take(Math.Max(0, marks.Count - 2))
                     .OrderByDescending(m => resultDistance(m, keep)).Take(4))
            keep.Add(candidate);

        foreach (var m in marks)
        {
            // The offset of 8 is half the thumb, so each tick lines up with the thumb centre for
            // the same fraction; every mark gets a tick, but only kept marks get a year label.
            var y = 8 + Normalize(m.Fraction) * Math.Max(1, height - ThumbSize);
            ScaleCanvas.Children.Add(new Line { StartPoint = new(0, y), EndPoint = new(10, y), Stroke = tickBrush, StrokeThickness = 1 });
            if (!keep.Contains(m)) continue;
            var lbl = new TextBlock
            {
                Text = m.Year.ToString(),
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = labelBrush
            };
            Canvas.SetLeft(lbl, 14);
            Canvas.SetTop(lbl, y - 7);
            ScaleCanvas.Children.Add(lbl);
        }

        if (!string.IsNullOrEmpty(_vm.CurrentJumpMonthLabel))
        {
            // Month chip just below the thumb position.
            var ty = 8 + Normalize(_vm.JumpTimelineFraction) * Math.Max(1, height - ThumbSize);
            var chip = new Border
            {
                Background = this.FindResource("Surface") as IBrush ?? Brushes.Black,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2),
                Child = new TextBlock
                {
                    Text = _vm.CurrentJumpMonthLabel,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    Foreground = labelBrush
                }
            };
            Canvas.SetLeft(chip, 12);
            // Placed 8 below the thumb centre and clamped to stay inside the canvas, assuming a
            // chip about 22 high.
            Canvas.SetTop(chip, Math.Clamp(ty + 8, 0, Math.Max(0, height - 22)));
            ScaleCanvas.Children.Add(chip);
        }
    }

    /// <summary>
    /// Distance from m to the nearest member of s.
    /// </summary>
    private static double resultDistance(LibraryJumpMarkViewModel m, System.Collections.Generic.HashSet<LibraryJumpMarkViewModel> s) =>
        s.Min(x => Math.Abs(x.Fraction - m.Fraction));

    private void HandleScalePoint(PointerEventArgs e)
    {
        if (TrackArea.Bounds.Height <= 0 || _vm is null) return;
        var p = e.GetPosition(TrackArea);
        // Measured against TrackArea even when the press lands on ScaleCanvas, since both share a
        // grid row and its height: y 150 of 300 gives 0.5.
        var fraction = Normalize(p.Y / Math.Max(1, TrackArea.Bounds.Height));
        LayoutThumb(fraction);
        JumpFractionRequested?.Invoke(this, fraction);
    }

    private void OnScalePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragging = true;
        // Capturing the pressed element keeps move and release events coming while the pointer
        // leaves the bar.
        e.Pointer.Capture((IInputElement)sender!);
        HandleScalePoint(e);
        e.Handled = true;
    }

    private void OnScalePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging) return;
        HandleScalePoint(e);
        e.Handled = true;
    }

    private void OnScalePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Ends the drag when capture goes away without a release, so later moves are ignored.
    /// </summary>
    private void OnScalePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => _dragging = false;
}
