/*
 * Runs a looping slideshow: Start takes a list of slides and a start index, shows that slide, and
 * starts a timer that calls Advance every DelaySeconds, wrapping around at both ends. Each move
 * calls LoadCurrentAsync, which decodes the picture on a worker thread (or reuses the one bitmap
 * prefetched for that index) and then decodes the following slide ahead of time. A sequence
 * counter is bumped by every load and by Stop, so a late decode can tell it is stale and drop its
 * bitmap. Two single-shot timers hide the toolbar after idle time and the selection notice after a
 * short while.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Models;
using PhotoCleaner.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>Slideshow over a list of slides.</summary>
public class SlideshowViewModel : BaseViewModel
{
    /// <summary>
    /// CycleDelay steps through these in order and wraps from 15 back to 2.
    /// </summary>
    public static readonly int[] DelayPresets = { 2, 3, 5, 8, 10, 15 };

    /// <summary>
    /// Takes a file path and a video flag; it is always invoked inside Task.Run, so decoding stays
    /// off the UI thread.
    /// </summary>
    private readonly Func<string, bool, Task<Bitmap?>> _loadImage;
    private readonly DispatcherTimer _slideTimer;
    private readonly DispatcherTimer _uiTimer;
    private IReadOnlyList<SlideItem> _items = Array.Empty<SlideItem>();
    /// <summary>
    /// -1 means nothing is shown yet; Start clamps it into the list's range.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Incremented by every LoadCurrentAsync and by Stop; a load whose captured value no longer
    /// matches has been superseded.
    /// </summary>
    private int _loadSeq;
    /// <summary>
    /// Holds at most one decoded bitmap, for the slide at _prefetchIndex (-1 when empty); it is
    /// disposed unless LoadCurrentAsync hands it over to Image.
    /// </summary>
    private Bitmap? _prefetched;
    private int _prefetchIndex = -1;
    private bool _isActive;
    private bool _isPlaying;
    private int _delaySeconds = 3;
    private Bitmap? _image;
    private bool _toolbarVisible = true;

    // "Selected / deselected photo" toast.
    private readonly DispatcherTimer _toastTimer;
    private string _selectionToastText = "";
    private bool _selectionToastVisible;

    public SlideshowViewModel(Func<string, bool, Task<Bitmap?>>? loadImage = null)
    {
        _loadImage = loadImage ?? OrientedBitmapLoader.LoadLargePreviewAsync;

        // Starts at the 3 s default; the DelaySeconds setter keeps the interval in step
        // afterwards.
        _slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_delaySeconds) };
        _slideTimer.Tick += (_, _) => Advance(+1);

        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _uiTimer.Tick += (_, _) =>
        {
            // Stopping makes the timer single-shot: the toolbar hides once, and only PokeActivity
            // restarts the countdown.
            _uiTimer.Stop();
            ToolbarVisible = false;
        };

        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            SelectionToastVisible = false;
        };

        TogglePlayCommand = new RelayCommand(() => IsPlaying = !IsPlaying);
        CycleDelayCommand = new RelayCommand(CycleDelay);
        PrevCommand = new RelayCommand(() => Advance(-1));
        NextCommand = new RelayCommand(() => Advance(+1));
        ToggleSelectCommand = new RelayCommand(ToggleSelectCurrent);
        ExitCommand = new RelayCommand(Stop);
    }

    public ICommand TogglePlayCommand { get; }
    public ICommand CycleDelayCommand { get; }
    public ICommand PrevCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand ToggleSelectCommand { get; }
    public ICommand ExitCommand { get; }

    public bool IsActive
    {
        get => _isActive;
        private set => SetProperty(ref _isActive, value);
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            // SetProperty returns false for an unchanged value, so a redundant set neither
            // restarts the timer nor raises the tooltip change.
            if (!SetProperty(ref _isPlaying, value)) return;
            if (value) _slideTimer.Start(); else _slideTimer.Stop();
            // Button meaning flips with the state (play <-> pause), so refresh the tooltip.
            OnPropertyChanged(nameof(PlayPauseTooltip));
        }
    }

    public int DelaySeconds
    {
        get => _delaySeconds;
        private set
        {
            if (!SetProperty(ref _delaySeconds, value)) return;
            _slideTimer.Interval = TimeSpan.FromSeconds(value);
            OnPropertyChanged(nameof(DelayText));
        }
    }

    public string DelayText => $"{DelaySeconds} s";

    public Bitmap? Image
    {
        get => _image;
        private set => SetProperty(ref _image, value);
    }

    /// <summary>
    /// One-based for display, e.g. _index 0 of 5 slides gives "1 / 5".
    /// </summary>
    public string PositionText => _items.Count > 0 ? $"{_index + 1} / {_items.Count}" : "";

    public bool ToolbarVisible
    {
        get => _toolbarVisible;
        private set => SetProperty(ref _toolbarVisible, value);
    }

    /// <summary>Is the currently displayed slide part of the viewer's selection?</summary>
    public bool CurrentIsSelected => CurrentSlide?.IsSelected == true;

    public string SelectionToastText
    {
        get => _selectionToastText;
        private set => SetProperty(ref _selectionToastText, value);
    }

    public bool SelectionToastVisible
    {
        get => _selectionToastVisible;
        private set => SetProperty(ref _selectionToastVisible, value);
    }

    /// <summary>
    /// Null whenever _index is outside the list, e.g. -1 before the first Start.
    /// </summary>
    private SlideItem? CurrentSlide => _index >= 0 && _index < _items.Count ? _items[_index] : null;

    /// <summary>Tooltip of the play/pause button — names the action the button will perform.</summary>
    public string PlayPauseTooltip => IsPlaying ? Loc.SsPause : Loc.SsPlay;

    public int Index => _index;

    /// <summary>Opens the slideshow on <paramref name="items"/> starting at <paramref name="startIndex"/>.</summary>
    public void Start(IReadOnlyList<SlideItem> items, int startIndex)
    {
        // An empty list is ignored and leaves any earlier state as it was.
        if (items.Count == 0) return;
        _items = items;
        _index = Math.Clamp(startIndex, 0, items.Count - 1);
        // A prefetched bitmap belongs to an index in the previous list, so it is discarded.
        DisposePrefetch();

        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(CurrentIsSelected));
        ToolbarVisible = true;
        IsActive = true;
        PokeActivity();
        IsPlaying = true; // → starts the slide timer via the setter
        _ = LoadCurrentAsync();
    }

    public void Stop()
    {
        IsPlaying = false;
        IsActive = false;
        // Bumping the counter makes in-flight loads drop their result instead of showing an image
        // after exit.
        _loadSeq++;
        ReplaceImage(null);
        DisposePrefetch();
        _toastTimer.Stop();
        SelectionToastVisible = false;
        OnPropertyChanged(nameof(CurrentIsSelected));
    }

    private void ToggleSelectCurrent()
    {
        var slide = CurrentSlide;
        // Slides without a ToggleSelect callback cannot be selected, so no notice appears.
        if (slide?.ToggleSelect is null) return;
        slide.ToggleSelect();
        OnPropertyChanged(nameof(CurrentIsSelected));
        SelectionToastText = slide.IsSelected ? Loc.SsPhotoSelected : Loc.SsPhotoDeselected;
        SelectionToastVisible = true;
        // Stop then Start restarts the full 1.6 s countdown, so repeated toggles keep the notice
        // up.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>Call on mouse movement / keypresses: shows the toolbar and restarts the fade-out countdown.</summary>
    public void PokeActivity()
    {
        if (!IsActive) return;
        ToolbarVisible = true;
        _uiTimer.Stop();
        _uiTimer.Start();
    }

    private void Advance(int delta)
    {
        if (_items.Count == 0) return;
        // The double modulo keeps the result non-negative: with 5 items at index 0 and delta -1,
        // (-1 % 5 + 5) % 5 = 4.
        _index = ((_index + delta) % _items.Count + _items.Count) % _items.Count;
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(CurrentIsSelected));
        if (IsPlaying)
        {
            // Restart the timer so the next slide gets the full delay.
            _slideTimer.Stop();
            _slideTimer.Start();
        }
        _ = LoadCurrentAsync();
    }

    private void CycleDelay()
    {
        // IndexOf returns -1 for a delay that is not a preset, so (-1 + 1) % 6 picks 2 s; from 15,
        // (5 + 1) % 6 = 0 also gives 2 s.
        var i = Array.IndexOf(DelayPresets, DelaySeconds);
        DelaySeconds = DelayPresets[(i + 1) % DelayPresets.Length];
    }

    private void ReplaceImage(Bitmap? next)
    {
        var old = Image;
        Image = next;
        // The old bitmap is disposed only after it is no longer shown, and the reference check
        // keeps the bitmap just assigned from being disposed.
        if (!ReferenceEquals(old, next)) old?.Dispose();
    }

    private void DisposePrefetch()
    {
        _prefetched?.Dispose();
        _prefetched = null;
        _prefetchIndex = -1;
    }

    private async Task LoadCurrentAsync()
    {
        // Taken before the range check, so even a call with nothing to show still invalidates
        // older loads.
        var seq = ++_loadSeq;
        if (_index < 0 || _index >= _items.Count) return;
        var item = _items[_index];

        Bitmap? bmp = null;
        if (_prefetchIndex == _index)
        {
            // Clearing the fields transfers ownership, so a later DisposePrefetch cannot dispose
            // the bitmap while it is on screen.
            bmp = _prefetched;
            _prefetched = null;
            _prefetchIndex = -1;
        }
        else
        {
            // A prefetch for another index (for example, after stepping backwards) cannot be used,
            // so it is freed.
            DisposePrefetch();
        }

        var decoded = bmp is null; // only a freshly decoded bitmap must be disposed on a stale load
        bmp ??= await Task.Run(() => _loadImage(item.FilePath, item.IsVideo));
        // Another load or Stop may have run during the await; with two quick Next presses, the
        // first load holds seq 1 while _loadSeq is 2, so it returns without showing anything.
        if (seq != _loadSeq)
        {
            if (decoded) bmp?.Dispose();
            return;
        }
        ReplaceImage(bmp);

        // Prefetch the next image so the switch is instant.
        if (_items.Count < 2) return;
        // The next index wraps, so with 3 items at index 2 slide 0 is preloaded.
        var nextIndex = (_index + 1) % _items.Count;
        var next = _items[nextIndex];
        var pre = await Task.Run(() => _loadImage(next.FilePath, next.IsVideo));
        // A stale prefetch is dropped so it cannot overwrite the prefetch of a newer load.
        if (seq != _loadSeq)
        {
            pre?.Dispose();
            return;
        }
        // Any earlier prefetch is freed before the new one takes its place, so at most one is
        // held.
        _prefetched?.Dispose();
        _prefetched = pre;
        _prefetchIndex = nextIndex;
    }
}
