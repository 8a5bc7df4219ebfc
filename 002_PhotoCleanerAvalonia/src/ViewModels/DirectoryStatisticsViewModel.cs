/*
 * Drives the library overview screen: one row object per library shows its photo and video counts
 * and year range, and one screen object builds those rows and reacts to library, content and scan
 * events. The screen rebuilds all rows from the library service and its stored statistics whenever
 * libraries change or the screen is opened. Each row calls back into the screen to set the
 * default, rename, delete, rescan or open photos. During a scan, events keyed by folder path
 * switch the matching row to live counts, which also feed the screen totals. When the scan ends,
 * stored statistics are reloaded into the rows.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using System.Windows.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// One library row, built from a stored entry plus its saved statistics; all actions other than
    /// renaming and opening the folder are forwarded to callbacks supplied by the owner.
    /// </summary>
    public class LibraryRowViewModel : BaseViewModel
    {
        private string _displayName;
        private bool _isRenaming;
        private bool _isScanning;
        private string _totalPhotosText = string.Empty;
        private string _totalVideosText = string.Empty;
        private string _yearRangeText = string.Empty;
        private string _renameText = string.Empty;
        /// <summary>
        /// Counts from the last saved statistics; they are kept even while live counts are shown,
        /// so they can seed the next scan's base.
        /// </summary>
        private long _persistedPhotos;
        private long _persistedVideos;
        /// <summary>
        /// What the count texts currently show: either the persisted counts or live base plus run
        /// counts.
        /// </summary>
        private long _displayedPhotos;
        private long _displayedVideos;
        /// <summary>
        /// While true, UpdateStatistics stores new persisted counts but leaves the displayed counts
        /// alone.
        /// </summary>
        private bool _liveCounts;
        /// <summary>
        /// Snapshot of the persisted counts taken when a scan starts; run counts are added to this
        /// base.
        /// </summary>
        private long _liveBasePhotos;
        private long _liveBaseVideos;

        public string Id { get; }
        public string Path { get; }
        public bool IsDefault { get; }

        /// <summary>True for pool-layout library targets.</summary>
        public bool IsPool { get; }

        /// <summary>Badge text on a pool target row.</summary>
        public string PoolBadgeText => Loc.LibLayoutPoolBadge;

        public string TotalPhotosText
        {
            get => _totalPhotosText;
            private set => SetProperty(ref _totalPhotosText, value);
        }

        public string TotalVideosText
        {
            get => _totalVideosText;
            private set => SetProperty(ref _totalVideosText, value);
        }

        public string YearRangeText
        {
            get => _yearRangeText;
            private set => SetProperty(ref _yearRangeText, value);
        }

        public string FolderName { get; }

        /// <summary>Folder name shown as the rename placeholder ("use the folder name again").</summary>
        public string RenamePlaceholder => string.Format(Loc.LibRenameHintFormat, FolderName);

        public string DisplayName
        {
            get => _displayName;
            private set => SetProperty(ref _displayName, value);
        }

        public bool IsRenaming
        {
            get => _isRenaming;
            set => SetProperty(ref _isRenaming, value);
        }

        public string RenameText
        {
            get => _renameText;
            set => SetProperty(ref _renameText, value);
        }

        public bool IsScanning
        {
            get => _isScanning;
            set => SetProperty(ref _isScanning, value);
        }

        public ICommand StartRenameCommand { get; }
        public ICommand ConfirmRenameCommand { get; }
        public ICommand CancelRenameCommand { get; }
        public ICommand ViewPhotosCommand { get; }
        public ICommand SetDefaultCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RescanCommand { get; }

        /// <summary>Opens the directory in the system file browser.</summary>
        public ICommand OpenFolderCommand { get; }

        public LibraryRowViewModel(
            LibraryEntry entry,
            bool isDefault,
            LibraryStatistics stats,
            Action<LibraryRowViewModel> onSetDefault,
            Action<LibraryRowViewModel> onViewPhotos,
            Action<LibraryRowViewModel, string> onRenameCommit,
            Func<LibraryRowViewModel, Task> onDelete,
            Func<LibraryRowViewModel, Task> onRescan)
        {
            Id = entry.Id;
            Path = entry.DirectoryPath;
            IsDefault = isDefault;
            IsPool = entry.Layout == LibraryLayout.Pool;
            FolderName = LibraryPickerItemViewModel.GetDisplayName(Path);
            // A blank or whitespace-only stored name falls back to the folder name, so the row
            // never shows an empty title.
            _displayName = string.IsNullOrWhiteSpace(entry.Name) ? FolderName : entry.Name;

            UpdateStatistics(stats);

            // Seeds the edit box with the current title, so confirming without typing keeps the
            // same name.
            StartRenameCommand = new RelayCommand(() =>
            {
                RenameText = DisplayName;
                IsRenaming = true;
            });

            // An empty trimmed name is still passed to the commit callback, and the row title then
            // falls back to FolderName.
            ConfirmRenameCommand = new RelayCommand(() =>
            {
                IsRenaming = false;
                string text = RenameText.Trim();
                onRenameCommit(this, text);
                DisplayName = text.Length == 0 ? FolderName : text;
            });

            CancelRenameCommand = new RelayCommand(() => IsRenaming = false);

            ViewPhotosCommand = new RelayCommand(() => onViewPhotos(this));
            SetDefaultCommand = new RelayCommand(() => onSetDefault(this));
            DeleteCommand = new AsyncRelayCommand(() => onDelete(this));
            RescanCommand = new AsyncRelayCommand(() => onRescan(this));
            OpenFolderCommand = new RelayCommand(() =>
            {
                // Does nothing when the folder no longer exists.
                if (Directory.Exists(Path))
                    Services.ShellCommands.Start(new ProcessStartInfo { FileName = Path, UseShellExecute = true });
            });
        }

        /// <summary>
        /// Always refreshes the year text and the persisted counts, but touches the displayed
        /// counts only when no live scan is running on this row.
        /// </summary>
        public void UpdateStatistics(LibraryStatistics stats)
        {
            _persistedPhotos = stats.TotalPhotosProcessed;
            _persistedVideos = stats.TotalVideosProcessed;
            // The service's "N/A" placeholder is shown as a dash.
            YearRangeText = stats.YearRange == "N/A" ? "—" : stats.YearRange;

            if (!_liveCounts)
                SetDisplayedCounts(_persistedPhotos, _persistedVideos);
        }

        /// <summary>
        /// Starts live mode with the persisted counts as base. For example, with 1,200 saved
        /// photos, a scan that has reported 35 photos shows 1,235.
        /// </summary>
        public void BeginLiveCounts()
        {
            _liveBasePhotos = _persistedPhotos;
            _liveBaseVideos = _persistedVideos;
            _liveCounts = true;
        }

        /// <summary>
        /// Ignored unless BeginLiveCounts ran first, so scan reports for a row not in live mode do
        /// not change its display.
        /// </summary>
        public void UpdateLiveCounts(int runPhotos, int runVideos)
        {
            if (!_liveCounts)
                return;

            SetDisplayedCounts(_liveBasePhotos + runPhotos, _liveBaseVideos + runVideos);
        }

        /// <summary>
        /// Leaves the last live totals on screen; they are replaced only by the next
        /// UpdateStatistics call.
        /// </summary>
        public void EndLiveCounts()
        {
            _liveCounts = false;
        }

        public long DisplayedPhotos => _displayedPhotos;
        public long DisplayedVideos => _displayedVideos;

        private void SetDisplayedCounts(long photos, long videos)
        {
            _displayedPhotos = photos;
            _displayedVideos = videos;
            // "N0" gives group separators with no decimals in the current culture, e.g. 12345
            // shows as 12,345.
            TotalPhotosText = photos.ToString("N0");
            TotalVideosText = videos.ToString("N0");
        }
    }

    /// <summary>
    /// Screen-level view model that owns the row list, the totals shown above it, the add-library
    /// panel, the whole-library refresh and short notices.
    /// </summary>
    public class DirectoryStatisticsViewModel : BaseViewModel
    {
        private readonly ILibraryService _libraryService;
        private readonly ILibraryStatisticsService _libraryStatisticsService;
        private readonly IStatisticsService _statisticsService;
        private readonly ILibraryContentService _libraryContentService;
        private readonly IDirectoryStatisticsService _directoryStatisticsService;
        private readonly IDialogService _dialogService;
        private readonly INavigationService _navigationService;
        private readonly LibraryScanStatusViewModel _scanStatus;
        /// <summary>
        /// Taken by RefreshRows, RefreshHeroTotals and FindRow, so scan callbacks never read Rows
        /// while it is being cleared and refilled.
        /// </summary>
        private readonly object _rowsGate = new object();
        /// <summary>
        /// 1 while a delayed statistics reload is already posted, 0 otherwise; changed only through
        /// Interlocked.
        /// </summary>
        private int _rowStatsRefreshQueued;

        public DirectoryStatisticsViewModel(
            ILibraryService libraryService,
            ILibraryStatisticsService libraryStatisticsService,
            IStatisticsService statisticsService,
            ILibraryContentService libraryContentService,
            IDirectoryStatisticsService directoryStatisticsService,
            IDialogService dialogService,
            INavigationService navigationService,
            LibraryScanStatusViewModel scanStatus)
        {
            _libraryService = libraryService;
            _libraryStatisticsService = libraryStatisticsService;
            _statisticsService = statisticsService;
            _libraryContentService = libraryContentService;
            _directoryStatisticsService = directoryStatisticsService;
            _dialogService = dialogService;
            _navigationService = navigationService;
            _scanStatus = scanStatus;

            SubmitNewDirectoryCommand = new RelayCommand(SubmitNewDirectory);
            BrowseNewDirectoryCommand = new AsyncRelayCommand(BrowseNewDirectoryAsync);
            OpenAddLibraryCommand = new RelayCommand(() => IsAddLibraryVisible = true);
            CancelAddLibraryCommand = new RelayCommand(() => IsAddLibraryVisible = false);
            RefreshAllCommand = new AsyncRelayCommand(OnRefreshAllAsync);

            // Reloads the rows each time navigation targets "DirectoryStats", so the screen shows
            // current data on every visit.
            _navigationService.NavigationRequested += viewName =>
            {
                if (viewName == "DirectoryStats")
                    RefreshRows();
            };

            // Posted to the UI thread because Rows is bound to the view and RefreshRows rebuilds
            // it.
            _libraryService.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshRows);
            _libraryContentService.Changed += (_, _) => QueueRowStatisticsRefresh();
            // Scan events identify a library by folder path, and FindRow maps that path to the
            // row; events for paths without a row are ignored.
            _scanStatus.ScanStarted += path => FindRow(path)?.BeginLiveCounts();
            _scanStatus.ScanCountsChanged += (path, photos, videos) =>
            {
                FindRow(path)?.UpdateLiveCounts(photos, videos);
                // Totals are summed from the displayed counts, so they grow with live scan counts.
                RefreshHeroTotals();
            };
            _scanStatus.ScanEnded += path =>
            {
                FindRow(path)?.EndLiveCounts();
                // Once live mode is off, the queued reload can replace the live totals with the
                // newly saved statistics.
                QueueRowStatisticsRefresh();
            };

            RefreshRows();
        }

        public ObservableCollection<LibraryRowViewModel> Rows { get; } = new();

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private string _totalLibraries = "0";
        private string _totalPhotosOrganized = "0";
        private string _totalVideosOrganized = "0";

        public string TotalLibraries
        {
            get => _totalLibraries;
            set => SetProperty(ref _totalLibraries, value);
        }

        public string TotalPhotosOrganized
        {
            get => _totalPhotosOrganized;
            set => SetProperty(ref _totalPhotosOrganized, value);
        }

        public string TotalVideosOrganized
        {
            get => _totalVideosOrganized;
            set => SetProperty(ref _totalVideosOrganized, value);
        }

        /// <summary>
        /// Read from the service on each access; RefreshRows raises its change notice after every
        /// rebuild.
        /// </summary>
        public bool IsDefaultAuto => _libraryService.IsDefaultAuto;

        public ICommand SubmitNewDirectoryCommand { get; }
        public ICommand BrowseNewDirectoryCommand { get; }
        public ICommand OpenAddLibraryCommand { get; }
        public ICommand CancelAddLibraryCommand { get; }
        public ICommand RefreshAllCommand { get; }

        private string _newDirectoryText = string.Empty;
        public string NewDirectoryText
        {
            get => _newDirectoryText;
            set => SetProperty(ref _newDirectoryText, value);
        }

        private string _newLibraryName = string.Empty;
        public string NewLibraryName
        {
            get => _newLibraryName;
            set => SetProperty(ref _newLibraryName, value);
        }

        // New-library layout: date or pool toggle.
        private bool _newLibraryPool;
        public bool NewLibraryPool
        {
            get => _newLibraryPool;
            set
            {
                // Raises a change notice for the paired property as well, because NewLibraryByDate
                // is derived from the same field.
                if (SetProperty(ref _newLibraryPool, value))
                    OnPropertyChanged(nameof(NewLibraryByDate));
            }
        }

        /// <summary>Organize existing files by date (the default state).</summary>
        public bool NewLibraryByDate
        {
            get => !_newLibraryPool;
            // Only true is acted on: the two properties behave as a radio pair, and unchecking "by
            // date" alone does not switch to pool.
            set
            {
                if (value)
                    NewLibraryPool = false;
            }
        }

        private LibraryLayout NewLibraryLayout =>
            _newLibraryPool ? LibraryLayout.Pool : LibraryLayout.ByDate;

        /// <summary>True while the toolbar Refresh is rescanning every library.</summary>
        private bool _isRefreshingAll;
        public bool IsRefreshingAll
        {
            get => _isRefreshingAll;
            set => SetProperty(ref _isRefreshingAll, value);
        }

        private bool _isAddLibraryVisible;
        public bool IsAddLibraryVisible
        {
            get => _isAddLibraryVisible;
            set => SetProperty(ref _isAddLibraryVisible, value);
        }

        private bool _isToastVisible;
        public bool IsToastVisible
        {
            get => _isToastVisible;
            set => SetProperty(ref _isToastVisible, value);
        }

        private string _toastText = string.Empty;
        public string ToastText
        {
            get => _toastText;
            set => SetProperty(ref _toastText, value);
        }

        /// <summary>
        /// Throws away every row and builds new ones from the service's library list and each
        /// library's saved statistics, then recomputes the totals.
        /// </summary>
        private void RefreshRows()
        {
            IsLoading = true;
            lock (_rowsGate)
            {
                Rows.Clear();
                // Null when there is no default library, in which case no row is marked default.
                string? defaultId = _libraryService.DefaultLibrary?.Id;

                foreach (LibraryEntry entry in _libraryService.Libraries)
                {
                    LibraryStatistics stats = _libraryStatisticsService.LoadLibraryStatistics(entry.Id);

                    // ID-based row: walking the list keeps exactly one default row by construction.
                    var row = new LibraryRowViewModel(
                        entry,
                        isDefault: entry.Id == defaultId,
                        stats,
                        onSetDefault: OnSetDefault,
                        onViewPhotos: OnViewPhotos,
                        onRenameCommit: OnRenameCommit,
                        onDelete: OnDeleteAsync,
                        onRescan: OnRescanAsync);

                    Rows.Add(row);
                }
            }

            // Counted after the lock is released; the totals reread Rows under the gate
            // themselves.
            TotalLibraries = Rows.Count.ToString();
            RefreshHeroTotals();
            OnPropertyChanged(nameof(IsDefaultAuto));
            IsLoading = false;
        }

        /// <summary>
        /// Sums the displayed counts across rows, e.g. rows showing 1,235 and 400 photos give
        /// 1,635.
        /// </summary>
        private void RefreshHeroTotals()
        {
            long allPhotos;
            long allVideos;
            lock (_rowsGate)
            {
                allPhotos = Rows.Sum(r => r.DisplayedPhotos);
                allVideos = Rows.Sum(r => r.DisplayedVideos);
            }

            TotalPhotosOrganized = allPhotos.ToString("N0");
            TotalVideosOrganized = allVideos.ToString("N0");
        }

        private LibraryRowViewModel? FindRow(string libraryPath)
        {
            // Path match ignores case and returns the first matching row, or null when there is
            // none.
            lock (_rowsGate)
                return Rows.FirstOrDefault(r => string.Equals(r.Path, libraryPath, StringComparison.OrdinalIgnoreCase));
        }

        private void OnSetDefault(LibraryRowViewModel row)
        {
            _libraryService.SetDefault(row.Id);
        }

        private void OnViewPhotos(LibraryRowViewModel row)
        {
            // Copied out of the row so the navigation callback only needs the path string.
            string path = row.Path;
            _navigationService.NavigateTo<LibraryViewModel>(vm =>
            {
                if (vm is LibraryViewModel lib)
                    lib.SelectLibraryByPath(path);
            });
        }

        private void OnRenameCommit(LibraryRowViewModel row, string newName)
        {
            _libraryService.Rename(row.Id, newName);
        }

        private async Task OnRescanAsync(LibraryRowViewModel row)
        {
            // Ignores a second request while this row is already scanning, including one started
            // by the whole-library refresh.
            if (row.IsScanning)
                return;

            row.IsScanning = true;
            try
            {
                var (added, repaired, pruned) = await RescanLibraryAsync(row);
                // The "none" notice is chosen only when all three counts are zero; otherwise
                // added, repaired and pruned counts are shown together.
                ShowToast((added + repaired + pruned) == 0
                    ? string.Format(Loc.LibRescanNoneFormat, row.DisplayName)
                    : string.Format(Loc.LibRescanDoneFormat, added, repaired, row.DisplayName, pruned));
            }
            catch
            {
                // Indexing failure for one library must not stall the screen.
                ShowToast(string.Format(Loc.LibRescanFailedFormat, row.DisplayName));
            }
            finally
            {
                row.IsScanning = false;
            }
        }

        /// <summary>
        /// Rescans (incremental add-new + repair-legacy) and recomputes this library's
        /// statistics. Shared by per-row 重新扫描 and the toolbar 刷新.
        /// </summary>
        private async Task<(int added, int repaired, int pruned)> RescanLibraryAsync(LibraryRowViewModel row)
        {
            // Begin and End bracket the whole scan and statistics update; End sits in finally so
            // the scan status is closed even when a step throws.
            _scanStatus.Begin(row.Path, row.DisplayName);
            try
            {
                // Cooperative pause: the scan receives the pause token.
                var (added, repaired, pruned) = await Task.Run(async () =>
                {
                    int indexed = 0;
                    await _libraryContentService.ScanLibraryAsync(
                        row.Path,
                        batch => indexed += batch.Count,
                        CancellationToken.None,
                        _scanStatus.PauseToken,
                        entry => _scanStatus.Report(row.Path, entry));
                    int repaired = await _libraryContentService.RepairThumbnailsAsync(row.Path, CancellationToken.None);
                    // Drop index rows whose file vanished.
                    int pruned = await _libraryContentService.PruneMissingEntriesAsync(row.Path, CancellationToken.None);
                    return (indexed, repaired, pruned);
                });

                // Recompute while the library is still marked scanning.
                await Task.Run(() => UpdateRowStatistics(row));

                // Returns what the scan steps counted, not the new library totals.
                return (added, repaired, pruned);
            }
            finally
            {
                _scanStatus.End(row.Path);
            }
        }

        /// <summary>
        /// Rescans every library in turn, then shows one combined toast.
        /// </summary>
        private async Task OnRefreshAllAsync()
        {
            // Stops a second run while one is in progress.
            if (IsRefreshingAll)
                return;

            IsRefreshingAll = true;
            int totalAdded = 0, totalRepaired = 0, totalPruned = 0, scanned = 0;
            try
            {
                // Iterates over a snapshot because each rescan posts RefreshRows, which clears and
                // refills Rows during the loop.
                foreach (var row in Rows.ToList())
                {
                    // A row already being rescanned on its own is left to that scan.
                    if (row.IsScanning)
                        continue;

                    row.IsScanning = true;
                    try
                    {
                        var (added, repaired, pruned) = await RescanLibraryAsync(row);
                        totalAdded += added;
                        totalRepaired += repaired;
                        totalPruned += pruned;
                        // Counts only libraries that finished; with three libraries where one
                        // throws, the notice reports two scanned.
                        scanned++;
                    }
                    catch
                    {
                        // One failing library must not abort the rest of the batch.
                    }
                    finally
                    {
                        row.IsScanning = false;
                    }
                }

                ShowToast(string.Format(Loc.LibRefreshAllDoneFormat, totalAdded, totalRepaired, totalPruned, scanned));
            }
            finally
            {
                IsRefreshingAll = false;
            }
        }

        /// <summary>
        /// Recomputes one library's saved counts from its indexed entries, rebuilds the combined
        /// totals over all libraries, and then has the screen rebuild its rows. Runs on the thread
        /// pool.
        /// </summary>
        private void UpdateRowStatistics(LibraryRowViewModel row)
        {
            LibraryEntry? entry = _libraryService.FindById(row.Id);
            // The library may have been removed while the scan ran; nothing is saved in that case.
            if (entry is null)
                return;

            // A null result is treated as an empty index, so counts become zero.
            var indexedEntries = _libraryContentService.GetEntries(row.Path, null, null) ?? System.Array.Empty<LibraryContentEntry>();
            // Anything not marked as video counts as a photo, and videos are the remainder; ten
            // entries with three videos give 7 photos and 3 videos.
            int photos = indexedEntries.Count(e => !e.IsVideo);
            // Years come from the local-time date taken, so a photo taken just after midnight UTC
            // on New Year's Day can still count toward the previous year west of UTC.
            var years = indexedEntries.Select(e => e.TakenDateUtc.ToLocalTime().Year).Distinct();
            _libraryStatisticsService.UpdateContentStatistics(entry, photos, indexedEntries.Count - photos, years);

            _directoryStatisticsService.LoadDirectoryStatistics(row.Path);

            // Aggregate the root store.
            var all = _libraryService.Libraries.Select(l => _libraryStatisticsService.LoadLibraryStatistics(l.Id)).ToList();
            _statisticsService.UpdateContentStatistics(
                all.Sum(s => s.TotalPhotosProcessed),
                all.Sum(s => s.TotalVideosProcessed),
                all.SelectMany(s => s.Years));

            // Posted because this method runs off the UI thread and RefreshRows changes the bound
            // row list.
            Dispatcher.UIThread.Post(RefreshRows);
        }

        /// <summary>
        /// Merges bursts of content-change events into one reload: for example, twenty events
        /// within 400 ms cause a single pass over the rows.
        /// </summary>
        private void QueueRowStatisticsRefresh()
        {
            // Exchange returns the old value; 1 means a reload is already posted and will pick up
            // this change too.
            if (Interlocked.Exchange(ref _rowStatsRefreshQueued, 1) == 1)
                return;

            Dispatcher.UIThread.Post(async () =>
            {
                await Task.Delay(400);
                // The flag is cleared before the statistics are read, so a change that arrives
                // during the reload queues another pass instead of being missed.
                Interlocked.Exchange(ref _rowStatsRefreshQueued, 0);

                foreach (LibraryRowViewModel row in Rows)
                    row.UpdateStatistics(_libraryStatisticsService.LoadLibraryStatistics(row.Id));
            });
        }

        /// <summary>
        /// Removes the library only after the user confirms; declining leaves everything unchanged
        /// and shows no notice.
        /// </summary>
        private async Task OnDeleteAsync(LibraryRowViewModel row)
        {
            bool confirmed = await _dialogService.ShowConfirmationAsync(
                string.Format(Loc.LibDeleteConfirmFormat, row.DisplayName, row.Path),
                Loc.LibDeleteTitle);

            if (!confirmed)
                return;

            _libraryService.Remove(row.Id);
            ShowToast(string.Format(Loc.LibRemovedToastFormat, row.DisplayName));
        }

        private void SubmitNewDirectory()
        {
            // Blank input returns here and leaves the add panel open.
            string path = NewDirectoryText.Trim();
            if (path.Length == 0)
                return;

            NewDirectoryText = string.Empty;
            AddLibrary(path);
            IsAddLibraryVisible = false;
        }

        private async Task BrowseNewDirectoryAsync()
        {
            // The picker only fills in the path box; the library is added when the user submits.
            string? path = await _dialogService.BrowseFolderAsync("Select a library directory");
            if (string.IsNullOrWhiteSpace(path))
                return;

            NewDirectoryText = path;
        }

        /// <summary>
        /// AddOrGet returns the existing entry with added set to false when the path is already a
        /// library. A typed name renames either kind, and the name field is cleared afterwards.
        /// </summary>
        private void AddLibrary(string path)
        {
            LibraryEntry entry = _libraryService.AddOrGet(path, out bool added, NewLibraryLayout);

            string name = NewLibraryName.Trim();
            if (name.Length > 0)
                _libraryService.Rename(entry.Id, name);

            NewLibraryName = string.Empty;

            ShowToast(added
                ? string.Format(Loc.LibAddedToastFormat, entry.Name)
                : string.Format(Loc.LibExistsToastFormat, entry.Name));
        }

        /// <summary>
        /// Belongs to the most recent notice; replacing it cancels the older notice's hide timer.
        /// </summary>
        private CancellationTokenSource? _toastCts;

        /// <summary>
        /// Shows a notice for 3.6 seconds. A newer notice cancels the older timer, so the older
        /// call cannot hide a notice that came after it.
        /// </summary>
        private async void ShowToast(string text)
        {
            _toastCts?.Cancel();
            var cts = _toastCts = new CancellationTokenSource();

            ToastText = text;
            IsToastVisible = true;

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3.6), cts.Token);
                // Each call checks its own token, so only the newest notice hides the banner.
                if (!cts.IsCancellationRequested)
                    IsToastVisible = false;
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}
