/*
 * Backs the run-history screen by paging ProcessingHistory records from IHistoryService into
 * HistoryItems. It starts with a small first page and appends fixed-size batches on request. It
 * re-reads the list from the start whenever navigation returns to "History" or the service reports
 * an update. Each item's IsSelected change re-raises HasSelection, which drives the delete flow:
 * DeleteSelected only stages the checked rows and shows an in-view confirmation, and ConfirmDelete
 * or CancelDelete resolves it. The background full reload and the synchronous load-more path share
 * _currentOffset and _isLoadingMore.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Services;
using PhotoCleaner.Avalonia.Services;


namespace PhotoCleaner.Avalonia.ViewModels
{
    public class HistoryViewModel : BaseViewModel
    {
        private readonly IHistoryService _historyService;
        private readonly INavigationService _navigationService;
        private readonly IDirectoryConfigService _configService;
        private ProcessingHistory? _selectedHistoryData;
        private bool _isHistorySelected;
        private bool _selectAll;
        private bool _sortAscending;
        /// <summary>
        /// Number of records already fetched from the service; the next Load More batch starts at
        /// this index.
        /// </summary>
        private int _currentOffset = 0;
        private const int INITIAL_PAGE_SIZE = 3;
        private const int LOAD_MORE_SIZE = 10;
        private int _totalHistoryCount = 0;
        private bool _isLoadingMore = false;
        private int _loadVersion; // Incremented to detect stale background load results
        private string _currentSortProperty = "StartTime"; // Default sort column
        private bool _hasMoreItems = true;
        private int _lastLoadedCount = INITIAL_PAGE_SIZE; // Track last items loaded for re-init after return
        private bool _isConfirmDeleteVisible;
        public bool IsConfirmDeleteVisible
        {
            get => _isConfirmDeleteVisible;
            set => SetProperty(ref _isConfirmDeleteVisible, value);
        }
        /// <summary>
        /// Holds the rows staged by DeleteSelected while the confirmation is visible; both
        /// ConfirmDelete and CancelDelete empty it.
        /// </summary>
        private List<HistoryItemViewModel> _pendingDeleteItems = new();
        public ObservableCollection<HistoryItemViewModel> HistoryItems { get; } = new();

        public bool SelectAll
        {
            get => _selectAll;
            set
            {
                if (SetProperty(ref _selectAll, value))
                {
                    // Reaches only rows already in HistoryItems. Each row's own handler also
                    // raises HasSelection, so the explicit raise below matters mainly when the
                    // list is empty.
                    foreach (var item in HistoryItems)
                        item.IsSelected = value;
                    OnPropertyChanged(nameof(HasSelection));
                }
            }
        }

        /// <summary>
        /// Recomputed from the loaded rows on every read, so it has to be re-raised whenever a
        /// row's IsSelected changes or rows are removed.
        /// </summary>
        public bool HasSelection => HistoryItems.Any(i => i.IsSelected);

        public bool HasMoreItems
        {
            get => _hasMoreItems;
            set
            {
                if (SetProperty(ref _hasMoreItems, value))
                {
                    // Update LoadMore button state
                    if (LoadMoreCommand is RelayCommand cmd)
                        cmd.NotifyCanExecuteChanged();
                }
            }
        }

        public int TotalHistoryCount
        {
            get => _totalHistoryCount;
            set => SetProperty(ref _totalHistoryCount, value);
        }

        public bool IsHistorySelected
        {
            get => _isHistorySelected;
            set => SetProperty(ref _isHistorySelected, value);
        }

        public HistoryItemViewModel? SelectedHistory
        {
            // Builds a new wrapper around the stored record on each read, so the returned object
            // is never one of the HistoryItems and its IsSelected is false.
            get => _selectedHistoryData != null ? new HistoryItemViewModel(_selectedHistoryData) : null;
            set
            {
                if (value != null)
                {
                    // Only the underlying record is kept, and OpenSelectedHistory prefers it over
                    // any checked row.
                    _selectedHistoryData = value.OriginalHistory;
                    IsHistorySelected = true;
                }
                else
                {
                    _selectedHistoryData = null;
                    IsHistorySelected = false;
                }
                OnPropertyChanged(nameof(SelectedHistory));
            }
        }

        public ICommand OpenSelectedHistoryCommand { get; }
        public ICommand ReturnToHomeCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand SortCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand ConfirmDeleteCommand { get; }
        public ICommand CancelDeleteCommand { get; }
        public ICommand LoadMoreCommand { get; }

        public HistoryViewModel(
            IHistoryService historyService,
            INavigationService navigationService,
            IDirectoryConfigService configService)
        {
            _historyService = historyService;
            _navigationService = navigationService;
            _configService = configService;

            OpenSelectedHistoryCommand = new RelayCommand(OpenSelectedHistory);
            ReturnToHomeCommand = new RelayCommand(() => _navigationService.NavigateToHome());
            RefreshCommand = new RelayCommand(RefreshHistories);
            SortCommand = new RelayCommand<string>(SortHistoryItems);
            DeleteSelectedCommand = new RelayCommand(DeleteSelected);

            ConfirmDeleteCommand = new RelayCommand(ConfirmDelete);
            CancelDeleteCommand = new RelayCommand(CancelDelete);
            // Load More is disabled while either load path is running or once the last load found
            // nothing left; both load methods re-raise CanExecuteChanged in their finally blocks.
            LoadMoreCommand = new RelayCommand(LoadMoreHistories, () => HasMoreItems && !_isLoadingMore);

            // Subscribe to navigation events
            _navigationService.NavigationRequested += (viewName) =>
            {
                // Coming back to this screen reloads from the first record so that runs added or
                // removed elsewhere appear, keeping about as many rows as were shown before.
                if (viewName == "History")
                {
                    RefreshHistories();
                }
            };

            // Subscribe to history update events
            if (_historyService != null)
            {
                _historyService.HistoryUpdated += OnHistoryUpdated;
            }

            // Starts the first-page load without awaiting it, so the constructor returns while the
            // service is still being read.
            LoadHistories();
        }

        public void RefreshHistories()
        {
            // Re-init backend: reset to first page, then re-load and display the paged result
            int currentCount = HistoryItems.Count;
            // An empty list keeps the previous count, so a refresh while nothing is shown still
            // asks for the last known number of rows.
            if (currentCount > 0) _lastLoadedCount = currentCount;
            _currentOffset = 0;
            HistoryItems.Clear();
            // Not awaited: the rows are cleared now and refilled when the background read
            // completes, and a newer reload supersedes this one through _loadVersion.
            LoadHistoriesUpToAsync(_lastLoadedCount);
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectAll));
        }

        public void SortHistoryItems(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return;

            // Toggle sort direction if same property, reset to ascending if new property
            if (propertyName == _currentSortProperty)
            {
                _sortAscending = !_sortAscending;
            }
            else
            {
                _currentSortProperty = propertyName;
                _sortAscending = true;
            }

            // Sort
            var sorted = propertyName switch
            {
                "StartTime" => _sortAscending
                    ? HistoryItems.OrderBy(h => h.OriginalHistory.StartTime).ToList()
                    : HistoryItems.OrderByDescending(h => h.OriginalHistory.StartTime).ToList(),
                "Duration" => _sortAscending
                    ? HistoryItems.OrderBy(h => h.OriginalHistory.EndTime - h.OriginalHistory.StartTime).ToList()
                    : HistoryItems.OrderByDescending(h => h.OriginalHistory.EndTime - h.OriginalHistory.StartTime).ToList(),
                "TotalProcessed" => _sortAscending
                    ? HistoryItems.OrderBy(h => h.OriginalHistory.TotalProcessed).ToList()
                    : HistoryItems.OrderByDescending(h => h.OriginalHistory.TotalProcessed).ToList(),
                _ => _sortAscending
                    ? HistoryItems.OrderBy(h => h.OriginalHistory.StartTime).ToList()
                    : HistoryItems.OrderByDescending(h => h.OriginalHistory.StartTime).ToList()
            };

            // Apply new order
            HistoryItems.Clear();
            // Re-adding the same wrappers keeps their selection state and the HasSelection
            // handlers already attached to them.
            foreach (var item in sorted)
            {
                HistoryItems.Add(item);
            }
        }

        private async Task LoadHistoriesUpToAsync(int targetCount)
        {
            // Taking a version number before the await means only the call that started last
            // applies its results.
            var version = ++_loadVersion;
            _isLoadingMore = true;
            try
            {
                // The count and the page are read together on a thread-pool thread. The page
                // always starts at 0 and is capped by the count: a target of 13 with 20 stored
                // runs fetches 13 and leaves HasMoreItems true.
                var (totalCount, histories) = await Task.Run(() =>
                {
                    int count = _historyService.GetHistoryCount();
                    var page = _historyService.GetHistories(0, Math.Min(targetCount, count));
                    return (count, page);
                });

                if (version != _loadVersion) return; // Superseded by a newer operation

                TotalHistoryCount = totalCount;
                // The offset becomes the number actually returned, which can be below the target,
                // so Load More resumes right after the last displayed row.
                _currentOffset = histories.Count;

                foreach (var history in histories)
                {
                    var item = new HistoryItemViewModel(history);
                    // Forwarding IsSelected changes keeps HasSelection, and anything bound to it,
                    // in step with the per-row checkboxes.
                    item.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(HistoryItemViewModel.IsSelected))
                            OnPropertyChanged(nameof(HasSelection));
                    };
                    HistoryItems.Add(item);
                }

                HasMoreItems = _currentOffset < TotalHistoryCount;
            }
            catch (Exception ex)
            {
                // Failures are only written to the console, and the list is left as it was when
                // the error occurred.
                Console.WriteLine($"Error loading histories: {ex.Message}");
            }
            finally
            {
                if (version == _loadVersion) _isLoadingMore = false;
                (LoadMoreCommand as RelayCommand)?.NotifyCanExecuteChanged();
            }
        }

        private void LoadHistories()
        {
            _ = LoadHistoriesUpToAsync(INITIAL_PAGE_SIZE);
        }

        private void LoadMoreHistories()
        {
            // Also blocked while a background reload is in flight, since both paths share
            // _isLoadingMore and _currentOffset.
            if (_isLoadingMore) return;

            try
            {
                _isLoadingMore = true;
                // Example: 20 stored runs with 13 shown gives remaining 7, so toLoad is 7, the
                // offset reaches 20 and HasMoreItems turns false. If nothing remains, the button
                // is just disabled.
                int remaining = TotalHistoryCount - _currentOffset;
                int toLoad = Math.Min(LOAD_MORE_SIZE, remaining);
                if (toLoad <= 0)
                {
                    HasMoreItems = false;
                    return;
                }
                // Runs synchronously on the calling thread, unlike the background reload.
                var moreHistories = _historyService.GetHistories(_currentOffset, toLoad);
                foreach (var history in moreHistories)
                {
                    var item = new HistoryItemViewModel(history);
                    item.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(HistoryItemViewModel.IsSelected))
                            OnPropertyChanged(nameof(HasSelection));
                    };
                    HistoryItems.Add(item);
                }
                _currentOffset += moreHistories.Count;
                _lastLoadedCount = HistoryItems.Count; // Track for future re-init
                HasMoreItems = _currentOffset < TotalHistoryCount;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading more histories: {ex.Message}");
            }
            finally
            {
                _isLoadingMore = false;
                (LoadMoreCommand as RelayCommand)?.NotifyCanExecuteChanged();
            }
        }

        private void OpenSelectedHistory()
        {
            // An explicitly selected run wins. Otherwise the first checked row in the current
            // display order is opened, and nothing happens if there is neither.
            var selectedHistory = _selectedHistoryData
                ?? HistoryItems.FirstOrDefault(h => h.IsSelected)?.OriginalHistory;

            if (selectedHistory != null)
                OpenHistory(selectedHistory);
        }

        public void OpenHistory(HistoryItemViewModel item)
        {
            OpenHistory(item.OriginalHistory);
        }

        private void OpenHistory(ProcessingHistory history)
        {
            // The directories are set before navigating, so the config service already holds this
            // run's folders when navigation begins.
            _configService.InputDirectory = history.SourceDirectory;
            _configService.OutputDirectory = history.DestinationDirectory;

            // Navigate to summary view
            _navigationService.NavigateTo<SummaryReportViewModel>(vm =>
            {
                // The callback receives the target view model, and LoadHistory is called only when
                // it is the expected type.
                if (vm is SummaryReportViewModel summaryViewModel)
                {
                    summaryViewModel.LoadHistory(history);
                }
            });
        }

        private bool CanOpenSelectedHistory()
        {
            return _selectedHistoryData != null || HistoryItems.Any(h => h.IsSelected);
        }

        private void DeleteSelected()
        {
            // Deletion works on the checked rows, not on SelectedHistory.
            var selectedItems = HistoryItems.Where(i => i.IsSelected).ToList();
            if (selectedItems.Count == 0) return;

            // Show confirmation dialog in-view (no MessageBox — would block the UI thread)
            _pendingDeleteItems = selectedItems;
            IsConfirmDeleteVisible = true;
        }

        private void ConfirmDelete()
        {
            // Pause event so that DeleteHistory → OnHistoryUpdated → RefreshHistories cannot
            // race with the UI Remove calls on the individual items below.
            if (_historyService != null)
                _historyService.HistoryUpdated -= OnHistoryUpdated;

            try
            {
                // Each row is removed from the visible list before its record is deleted, and a
                // failure on one row is swallowed so the remaining rows are still processed.
                foreach (var item in _pendingDeleteItems)
                {
                    try
                    {
                        HistoryItems.Remove(item);
                        _historyService.DeleteHistory(item.OriginalHistory);
                        _currentOffset--;
                        TotalHistoryCount--;
                        if (item.OriginalHistory == _selectedHistoryData) SelectedHistory = null;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                // Re-subscribe regardless of success/failure so external events are never lost.
                if (_historyService != null)
                    _historyService.HistoryUpdated += OnHistoryUpdated;
            }

            // This empties the list that DeleteSelected handed over. HasSelection and SelectAll
            // are re-raised so their bindings re-read them after rows disappeared.
            _pendingDeleteItems.Clear();
            IsConfirmDeleteVisible = false;

            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectAll));
        }

        private void CancelDelete()
        {
            // Leaves the rows and their checkmarks untouched; only the staged list and the dialog
            // are reset.
            _pendingDeleteItems.Clear();
            IsConfirmDeleteVisible = false;
        }

        /// <summary>
        /// Handles the service's HistoryUpdated event; it is detached while ConfirmDelete runs, so
        /// only updates raised outside that window reach it.
        /// </summary>
        private void OnHistoryUpdated(object? sender, EventArgs e)
        {
            // When History is updated (e.g., new report created), refresh the list.
            int currentCount = HistoryItems.Count;
            if (currentCount > 0)
                _lastLoadedCount = currentCount + 1; // +1 to show the newly added item
            HistoryItems.Clear();
            RefreshHistories();
        }
    }
}
