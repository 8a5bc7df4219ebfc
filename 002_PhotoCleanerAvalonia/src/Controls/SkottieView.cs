using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using SkiaSharp.Resources;
using SkiaSharp.Skottie;
using Lottie = SkiaSharp.Skottie.Animation;

namespace PhotoCleaner.Avalonia.Controls
{
    /// <summary>
    /// Playback of a Lottie document, drawn with the Skia canvas the platform
    /// already has. <see cref="Seek"/> and <see cref="FrameCount"/> allow
    /// moving to a given frame.
    /// </summary>
    public sealed class SkottieView : Control
    {
        /// <summary>
        /// Changing it starts a new load; a null or whitespace value clears the animation.
        /// </summary>
        public static readonly StyledProperty<string?> SourceProperty =
            AvaloniaProperty.Register<SkottieView, string?>(nameof(Source));

        /// <summary>
        /// Defaults to true. A change resets the clock, so resuming does not jump ahead by the time
        /// spent paused.
        /// </summary>
        public static readonly StyledProperty<bool> IsPlayingProperty =
            AvaloniaProperty.Register<SkottieView, bool>(nameof(IsPlaying), true);

        public static readonly StyledProperty<Stretch> StretchProperty =
            AvaloniaProperty.Register<SkottieView, Stretch>(nameof(Stretch), Stretch.Uniform);

        /// <summary>
        /// Read-only and backed by _frame; SetAndRaise notifies bindings each time the frame moves.
        /// </summary>
        public static readonly DirectProperty<SkottieView, double> FrameProperty =
            AvaloniaProperty.RegisterDirect<SkottieView, double>(nameof(Frame), o => o.Frame);

        /// <summary>
        /// Null before any load succeeds and after a failed one; replaced and disposed only in
        /// LoadAsync.
        /// </summary>
        private Player? _player;
        private double _frame;
        /// <summary>
        /// Time of the previous tick. Null means the next tick only records the time without
        /// advancing; seek, resume, attach and load all reset it.
        /// </summary>
        private TimeSpan? _last;
        /// <summary>
        /// True while an animation-frame callback is pending, so EnsureTicking never queues a
        /// second one.
        /// </summary>
        private bool _ticking;
        /// <summary>
        /// Incremented per load; a load whose id no longer matches when it finishes is stale and
        /// discards its player.
        /// </summary>
        private int _loadId;

        static SkottieView()
        {
            // Stretch changes both the desired size and the drawn rectangle.
            AffectsRender<SkottieView>(StretchProperty);
            AffectsMeasure<SkottieView>(StretchProperty);
        }

        /// <summary>A Lottie file: a file path or an avares:// pack URI.</summary>
        public string? Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public bool IsPlaying
        {
            get => GetValue(IsPlayingProperty);
            set => SetValue(IsPlayingProperty, value);
        }

        public Stretch Stretch
        {
            get => GetValue(StretchProperty);
            set => SetValue(StretchProperty, value);
        }

        /// <summary>The current frame. Set from outside through <see cref="Seek"/>.</summary>
        public double Frame
        {
            get => _frame;
            private set => SetAndRaise(FrameProperty, ref _frame, value);
        }

        /// <summary>Frames in the loaded animation, 0 until it builds.</summary>
        public double FrameCount => _player?.FrameCount ?? 0;

        public double Fps => _player?.Fps ?? 60;

        /// <summary>Raised once a new Lottie document has built and is drawable.</summary>
        public event EventHandler? AnimationLoaded;

        public void Seek(double frame)
        {
            // Wraps into the frame range, so with 90 frames Seek(-1) gives 89. Clearing _last
            // stops the next tick from adding time elapsed before the seek.
            Frame = Wrap(frame);
            _last = null;
            InvalidateVisual();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == SourceProperty)
            {
                // Not awaited; read and build failures are caught inside LoadAsync and leave no
                // animation.
                _ = LoadAsync(Source);
                return;
            }

            if (change.Property == IsPlayingProperty)
            {
                // When playback stops, a pending tick ends the loop on its next call.
                _last = null;
                EnsureTicking();
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Ignores time spent detached and restarts ticking, which stopped when there was no
            // TopLevel.
            _last = null;
            EnsureTicking();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Player? p = _player;
            // Fits the animation's natural size; Uniform with a 400x300 animation in 200x200 gives
            // 200x150.
            return p is null ? default : Stretch.CalculateSize(availableSize, p.Size);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Player? p = _player;
            return p is null ? finalSize : Stretch.CalculateSize(finalSize, p.Size);
        }

        public override void Render(DrawingContext context)
        {
            Player? player = _player;
            if (player is null) return;
            var bounds = new Rect(Bounds.Size);
            // Scales the natural size by the stretch factors and centres it: 400x300 into 200x200
            // under Uniform scales by 0.5, giving 200x150 at y = 25.
            Rect dest = bounds.CenterRect(new Rect(player.Size * Stretch.CalculateScaling(Bounds.Size, player.Size)));
            // The frame is captured now, because the render thread may draw after _frame has moved
            // on.
            context.Custom(new DrawOp(bounds, dest, player, _frame));
        }

        private double Wrap(double f)
        {
            double n = FrameCount;
            // Before a load this only clamps negatives to 0. Otherwise the double modulo also
            // wraps negatives: f = -1, n = 90 gives ((-1 % 90) + 90) % 90 = 89.
            return n <= 0 ? Math.Max(0, f) : ((f % n) + n) % n;
        }

        private void EnsureTicking()
        {
            if (_ticking || !IsPlaying || _player is null) return;
            TopLevel? top = TopLevel.GetTopLevel(this);
            // Detached controls have no TopLevel; OnAttachedToVisualTree tries again.
            if (top is null) return;
            _ticking = true;
            top.RequestAnimationFrame(Tick);
        }

        // Wall-clock rate, not one frame per display refresh: a 120 Hz
        // monitor must not gallop. Re-subscribes while playing.
        private void Tick(TimeSpan now)
        {
            // This callback is now consumed; it is set again only if the next one is requested.
            _ticking = false;
            TopLevel? top = TopLevel.GetTopLevel(this);
            // Returning without re-requesting ends the loop until EnsureTicking restarts it.
            if (!IsPlaying || _player is null || top is null)
            {
                _last = null;
                return;
            }
            // The first tick after a reset only records the time. A hidden control keeps the clock
            // running but does not advance frames.
            if (_last is { } last && IsEffectivelyVisible)
            {
                // Gaps are clamped to 0.1 s, so a stall advances at most 0.1 × Fps frames; at 30
                // fps a 16.7 ms tick adds 0.5 frame.
                double dt = Math.Clamp((now - last).TotalSeconds, 0, 0.1);
                Frame = Wrap(_frame + (dt * Fps));
                InvalidateVisual();
            }
            _last = now;
            _ticking = true;
            top.RequestAnimationFrame(Tick);
        }

        private async Task LoadAsync(string? source)
        {
            int loadId = ++_loadId;
            Player? player = null;
            if (!string.IsNullOrWhiteSpace(source))
            {
                try
                {
                    // Reading stays on the calling thread and only Build moves to a worker.
                    // ConfigureAwait(true) returns to the captured context for the state changes
                    // below.
                    byte[] json = ReadAll(source);
                    player = await Task.Run(() => Player.Build(json)).ConfigureAwait(true);
                }
                catch (Exception)
                {
                    // Any read or build failure clears the animation rather than keeping the old
                    // one.
                    player = null;
                }
            }

            // A newer Source was set while this one was building.
            if (loadId != _loadId)
            {
                player?.Dispose();
                return;
            }
            Player? old = _player;
            _player = player;
            // Disposing after the swap blocks on the player's lock if a draw is in progress.
            old?.Dispose();
            // Re-wraps the current frame against the new frame count.
            Frame = Wrap(_frame);
            InvalidateMeasure();
            InvalidateVisual();
            if (player is not null) AnimationLoaded?.Invoke(this, EventArgs.Empty);
            _last = null;
            EnsureTicking();
        }

        private static byte[] ReadAll(string source)
        {
            using Stream input = source.StartsWith("avares://", StringComparison.OrdinalIgnoreCase)
                ? AssetLoader.Open(new Uri(source))
                : File.OpenRead(source);
            // The whole file is buffered so Build can run after the stream is closed.
            using var buffer = new MemoryStream();
            input.CopyTo(buffer);
            return buffer.ToArray();
        }

        /// <summary>A built animation: everything it will ever be asked for from
        /// the render thread, settled once. The animation and its data URI
        /// resource provider are disposed together and never under a draw.</summary>
        private sealed class Player : IDisposable
        {
            private readonly DataUriResourceProvider _resources;
            private Lottie? _animation;
            /// <summary>
            /// Serializes Render on the render thread against Dispose on the UI thread.
            /// </summary>
            private readonly object _gate = new();

            private Player(Lottie animation, DataUriResourceProvider resources)
            {
                _animation = animation;
                _resources = resources;
                Size = new Size(animation.Size.Width, animation.Size.Height);
                Fps = animation.Fps > 0 ? animation.Fps : 60;
                // At least one frame; a 2.5 s animation at 30 fps gives 75.
                FrameCount = Math.Max(1, Math.Round(animation.Duration.TotalSeconds * Fps));
            }

            public Size Size { get; }
            public double Fps { get; }
            public double FrameCount { get; }

            public static Player Build(byte[] json)
            {
                // Owned by the Player once it is built; disposed here if building throws.
                var resources = new DataUriResourceProvider(preDecode: false);
                try
                {
                    using var builder = Lottie.CreateBuilder();
                    using var stream = new MemoryStream(json);
                    builder.SetResourceProvider(resources);
                    // A null result from Build becomes an exception, so callers see one failure
                    // path.
                    Lottie animation = builder.Build(stream)
                        ?? throw new InvalidDataException("Unreadable Lottie file.");
                    return new Player(animation, resources);
                }
                catch
                {
                    resources.Dispose();
                    throw;
                }
            }

            public void Render(SKCanvas canvas, SKRect dest, double frame)
            {
                lock (_gate)
                {
                    // A DrawOp still queued after disposal draws nothing.
                    if (_animation is null) return;
                    _animation.SeekFrame(frame);
                    _animation.Render(canvas, dest);
                }
            }

            public void Dispose()
            {
                lock (_gate)
                {
                    _animation?.Dispose();
                    _animation = null;
                    _resources.Dispose();
                }
            }
        }

        private sealed class DrawOp : ICustomDrawOperation
        {
            private readonly Player _player;
            private readonly SKRect _dest;
            private readonly double _frame;

            public DrawOp(Rect bounds, Rect dest, Player player, double frame)
            {
                Bounds = bounds;
                // SKRect takes left, top, right and bottom, not a width and height.
                _dest = new SKRect((float)dest.X, (float)dest.Y, (float)dest.Right, (float)dest.Bottom);
                _player = player;
                _frame = frame;
            }

            public Rect Bounds { get; }

            public bool HitTest(Point p) => false;

            /// <summary>
            /// Never equal, so every frame's draw op is drawn again.
            /// </summary>
            public bool Equals(ICustomDrawOperation? other) => false;

            /// <summary>
            /// Nothing to release; the view owns and disposes the player.
            /// </summary>
            public void Dispose()
            {
            }

            public void Render(ImmediateDrawingContext context)
            {
                ISkiaSharpApiLeaseFeature? feature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
                // Without a Skia backend nothing is drawn.
                if (feature is null) return;
                using ISkiaSharpApiLease lease = feature.Lease();
                SKCanvas canvas = lease.SkCanvas;
                // The clip keeps drawing inside the animation's rectangle; Restore removes it for
                // the rest of the scene.
                canvas.Save();
                canvas.ClipRect(_dest);
                _player.Render(canvas, _dest, _frame);
                canvas.Restore();
            }
        }
    }
}
