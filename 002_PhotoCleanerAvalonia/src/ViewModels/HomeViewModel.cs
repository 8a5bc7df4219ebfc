/*
 * Keeps the home screen's library totals as display strings, loading them from the statistics and
 * library services and reloading whenever history, libraries or statistics change, or when
 * navigation targets "Home". While folder scans run, the scan-status events fill a per-path table
 * of running counts. The photo and video counters then show a base snapshot, taken when the first
 * scan starts, plus the sum of those counts. They return to the service totals once the last scan
 * ends. Large counts are shortened by FormatCount before display.
 */
using System.Collections.Generic;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using System.Linq;
using Avalonia.Threading;

namespace PhotoCleaner.Avalonia.ViewModels
{
    public class HomeViewModel : BaseViewModel
    {
        private readonly INavigationService _navigationService;
        private readonly IStatisticsService _statisticsService;
        private readonly IHistoryService _historyService;
        private readonly ILibraryService _libraryService;
        private readonly LibraryScanStatusViewModel _scanStatus;

        // Live (during-run) counter accumulation: the live Home counters are derived from a
        // snapshot of the recorded totals captured at scan start plus the per-path running scan
        // counts. Only mutate under _liveGate.
        private readonly object _liveGate = new();
        /// <summary>
        /// Running (Photos, Videos) per scanned path. Keying by path lets repeated count events for
        /// one path replace its entry rather than add to it.
        /// </summary>
        private readonly Dictionary<string, (int Photos, int Videos)> _liveScans = new();
        /// <summary>
        /// Recorded totals snapshotted at run start. Both are null outside a run, or when the
        /// snapshot failed, and either case turns live mode off.
        /// </summary>
        private long? _liveBasePhotos;
        private long? _liveBaseVideos;

        public string TotalPhotosProcessed
        {
            get => _totalPhotosProcessed;
            set => SetProperty(ref _totalPhotosProcessed, value);
        }

        public string TotalVideosProcessed
        {
            get => _totalVideosProcessed;
            set => SetProperty(ref _totalVideosProcessed, value);
        }

        public string AverageProcessingTime
        {
            get => _averageProcessingTime;
            set => SetProperty(ref _averageProcessingTime, value);
        }

        public string YearRange
        {
            get => _yearRange;
            set => SetProperty(ref _yearRange, value);
        }

        public string UniqueYearsCount
        {
            get => _uniqueYearsCount;
            set => SetProperty(ref _uniqueYearsCount, value);
        }

        public string TotalLibraries
        {
            get => _totalLibraries;
            set => SetProperty(ref _totalLibraries, value);
        }

        public ICommand NavigateToDirectorySelectionCommand { get; }
        public ICommand NavigateToPhotosCommand { get; }
        public ICommand NavigateToVideosCommand { get; }
        public ICommand NavigateToLibrariesCommand { get; }

        /// <summary>
        /// These defaults match the values LoadStatistics falls back to when reading statistics
        /// throws.
        /// </summary>
        private string _totalPhotosProcessed = "0";
        private string _totalVideosProcessed = "0";
        private string _averageProcessingTime = "0s";
        private string _yearRange = "N/A";
        private string _uniqueYearsCount = "0";
        private string _totalLibraries = "0";

        public HomeViewModel(
            INavigationService navigationService,
            IStatisticsService statisticsService,
            IHistoryService historyService,
            ILibraryService libraryService,
            LibraryScanStatusViewModel scanStatus)
        {
            _navigationService = navigationService;
            _statisticsService = statisticsService;
            _historyService = historyService;
            _libraryService = libraryService;
            _scanStatus = scanStatus;

            // "Organize" and "DirectoryStats" are view names passed as plain strings to the
            // navigation service.
            NavigateToDirectorySelectionCommand = new RelayCommand(() => _navigationService.NavigateTo("Organize"));
            // The callback receives the created view model and preselects the photo media type
            // when it is a LibraryViewModel.
            NavigateToPhotosCommand = new RelayCommand(() => _navigationService.NavigateTo<LibraryViewModel>(vm =>
            {
                if (vm is LibraryViewModel lvm) lvm.SelectMediaType("photo");
            }));
            NavigateToVideosCommand = new RelayCommand(() => _navigationService.NavigateTo<LibraryViewModel>(vm =>
            {
                if (vm is LibraryViewModel lvm) lvm.SelectMediaType("video");
            }));
            NavigateToLibrariesCommand = new RelayCommand(() => _navigationService.NavigateTo("DirectoryStats"));

            _historyService.HistoryUpdated += (s, e) => LoadStatistics();
            // Library and statistics changes are posted to the UI thread before reloading, because
            // the reload sets bound properties.
            _libraryService.Changed += (s, e) => Dispatcher.UIThread.Post(LoadStatistics);
            _statisticsService.Changed += (s, e) => Dispatcher.UIThread.Post(LoadStatistics);

            _scanStatus.ScanStarted += path =>
            {
                lock (_liveGate)
                {
                    // First scan of a run captures the recorded-totals base.
                    if (_liveScans.Count == 0)
                        CaptureLiveBase();
                    // The indexer resets an already tracked path to zero instead of throwing on a
                    // duplicate start.
                    _liveScans[path] = (0, 0);
                }
                LoadStatistics();
            };
            // Each event carries that scan's full running counts, so they overwrite the entry; a
            // path not seen before is added.
            _scanStatus.ScanCountsChanged += (path, photos, videos) =>
            {
                lock (_liveGate)
                    _liveScans[path] = (photos, videos);
                UpdateLiveCounters();
            };
            _scanStatus.ScanEnded += path =>
            {
                lock (_liveGate)
                {
                    _liveScans.Remove(path);
                    // Clearing the base when the last scan ends makes the next run take a fresh
                    // snapshot instead of reusing this one.
                    if (_liveScans.Count == 0)
                    {
                        _liveBasePhotos = null;
                        _liveBaseVideos = null;
                    }
                }
                // Refresh from the statistics service.
                LoadStatistics();
            };

            // Returning to Home reloads, so the values are current even if no change event fired
            // in the meantime.
            _navigationService.NavigationRequested += viewName =>
            {
                if (viewName == "Home")
                    LoadStatistics();
            };

            // Initial fill, so the counters show real values before any event fires.
            LoadStatistics();
        }

        /// <summary>
        /// Snapshot the recorded totals as the live base. Called once when a scan run begins.
        /// </summary>
        private void CaptureLiveBase()
        {
            // A failed read leaves both bases null, so GetLiveTotals returns null and the counters
            // use LoadStatistics for the rest of that run.
            try
            {
                GlobalStatistics globalStats = _statisticsService.GetGlobalStatistics();
                _liveBasePhotos = globalStats.TotalPhotosProcessed;
                _liveBaseVideos = globalStats.TotalVideosProcessed;
            }
            catch
            {
                _liveBasePhotos = null;
                _liveBaseVideos = null;
            }
        }

        /// <summary>
        /// Frozen recorded base + summed running scan counts; null outside a live run.
        /// </summary>
        private (long Photos, long Videos)? GetLiveTotals()
        {
            lock (_liveGate)
            {
                if (_liveScans.Count == 0 || _liveBasePhotos == null)
                    return null;
                // Example: a base of 100 photos and 20 videos, with scan A at (5, 1) and scan B at
                // (3, 0), gives (108, 21). The video base is always set together with the photo
                // base, so the null check on photos covers both.
                return (_liveBasePhotos.Value + _liveScans.Values.Sum(s => s.Photos),
                        _liveBaseVideos!.Value + _liveScans.Values.Sum(s => s.Videos));
            }
        }

        private void UpdateLiveCounters()
        {
            var live = GetLiveTotals();
            // This positional pattern matches only a non-null tuple and unpacks it into photos and
            // videos.
            if (live is var (photos, videos))
            {
                TotalPhotosProcessed = FormatCount(photos);
                TotalVideosProcessed = FormatCount(videos);
            }
            else
            {
                // No live run — pull the committed totals.
                LoadStatistics();
            }
        }

        /// <summary>
        /// Examples: 999 gives "999", 12,345 gives "12K" and 1,234,567 gives "1.2M". Thousands drop
        /// the decimals and millions keep one.
        /// </summary>
        private static string FormatCount(long value) =>
            value >= 999_500
                ? $"{value / 1_000_000.0:F1}M"
                : value >= 1_000
                    ? $"{value / 1_000.0:F0}K"
                    : value.ToString();

        private void LoadStatistics()
        {
            try
            {
                GlobalStatistics globalStats = _statisticsService.GetGlobalStatistics();
                // During a run the live sums replace the recorded photo and video totals. Every
                // other field always comes from the recorded statistics.
                var live = GetLiveTotals();

                TotalPhotosProcessed = FormatCount(live?.Photos ?? globalStats.TotalPhotosProcessed);
                TotalVideosProcessed = FormatCount(live?.Videos ?? globalStats.TotalVideosProcessed);
                AverageProcessingTime = globalStats.FormattedAverageTimePerRun;
                YearRange = globalStats.YearRange;
                UniqueYearsCount = globalStats.UniqueYearsCount.ToString();
                // This counts registered libraries from the library service, not from the
                // statistics.
                TotalLibraries = _libraryService.Libraries.Count.ToString();
            }
            catch
            {
                // An exception from either service resets every field to the initial defaults
                // rather than leaving a partial update.
                TotalPhotosProcessed = "0";
                TotalVideosProcessed = "0";
                AverageProcessingTime = "0s";
                YearRange = "N/A";
                UniqueYearsCount = "0";
                TotalLibraries = "0";
            }
        }
    }
}
