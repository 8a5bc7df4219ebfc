/*
 * Draws an indeterminate progress bar: a rounded track with a segment that sweeps left to right
 * and back. A dispatcher timer, running only while the control is in the visual tree, moves a
 * shared phase between 0 and 1 and flips direction at each end; Render maps that phase through an
 * ease curve to the segment's position.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace PhotoCleaner.Avalonia.Controls;

public sealed class KittProgressBar : Control
{
    public static readonly StyledProperty<IBrush?> TrackBrushProperty = AvaloniaProperty.Register<
        KittProgressBar,
        IBrush?
    >(nameof(TrackBrush), new SolidColorBrush(Color.Parse("#2A808080")));

    public static readonly StyledProperty<IBrush?> SegmentBrushProperty = AvaloniaProperty.Register<
        KittProgressBar,
        IBrush?
    >(nameof(SegmentBrush), new SolidColorBrush(Color.Parse("#FF5A3C")));

    public static readonly StyledProperty<IBrush?> GlowBrushProperty = AvaloniaProperty.Register<
        KittProgressBar,
        IBrush?
    >(nameof(GlowBrush), new SolidColorBrush(Color.Parse("#44FF5A3C")));

    /// <summary>
    /// Segment width as a share of the bar width, before the minimum and maximum applied in Render.
    /// </summary>
    private const double SegmentFraction = 0.22;
    private const double SweepsPerSecond = 0.9;
    private double _phase;
    /// <summary>
    /// About 60 ticks per second; its Interval also sets the size of each phase step.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(16),
    };
    private int _direction = 1;

    public KittProgressBar() =>
        _timer.Tick += (_, _) =>
        {
            // Each tick moves 0.9 × 0.016 = 0.0144, so one pass takes about 70 ticks, roughly 1.1
            // seconds.
            _phase += _direction * SweepsPerSecond * _timer.Interval.TotalSeconds;
            // Clamping keeps the phase within 0 to 1 so the segment never leaves the track.
            if (_phase >= 1.0)
            {
                _phase = 1.0;
                _direction = -1;
            }
            else if (_phase <= 0.0)
            {
                _phase = 0.0;
                _direction = 1;
            }

            InvalidateVisual();
        };

    public IBrush? TrackBrush
    {
        get => GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public IBrush? SegmentBrush
    {
        get => GetValue(SegmentBrushProperty);
        set => SetValue(SegmentBrushProperty, value);
    }

    public IBrush? GlowBrush
    {
        get => GetValue(GlowBrushProperty);
        set => SetValue(GlowBrushProperty, value);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _timer.Start();
        base.OnAttachedToVisualTree(e);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _timer.Stop();
        base.OnDetachedFromVisualTree(e);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var radius = bounds.Height / 2;
        context.DrawRectangle(TrackBrush, null, new RoundedRect(bounds, radius));

        // At least four times the height and at most the full width: a 300×8 bar gives max(66, 32)
        // = 66.
        var segmentWidth = Math.Min(Math.Max(bounds.Width * SegmentFraction, bounds.Height * 4), bounds.Width);
        var x = (bounds.Width - segmentWidth) * SmoothStep(_phase);
        var segmentRect = new Rect(x, 0, segmentWidth, bounds.Height);

        // Faint glow behind the segment.
        var glowRect = new Rect(
            segmentRect.X - 4,
            segmentRect.Y - 1,
            segmentRect.Width + 8,
            segmentRect.Height + 2
        );
        // The glow is drawn before the segment so the segment covers it, leaving a rim 4 px wide
        // at the sides and 1 px above and below.
        context.DrawRectangle(GlowBrush, null, new RoundedRect(glowRect, radius + 1));
        context.DrawRectangle(SegmentBrush, null, new RoundedRect(segmentRect, radius));
    }

    private static double SmoothStep(double t) => t * t * (3 - 2 * t);

}
