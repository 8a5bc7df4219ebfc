/*
 * Runs one import-verification pass for the panel and holds its results for review and cleanup.
 * BeginSession records the source and library folders and resets all state, then StartCommand
 * calls the verification service on a background task. Progress and per-file results come back
 * through Progress<T> objects created on the UI thread, so counters and tiles are updated there.
 * Selection lives on the tiles: ToggleTile handles single and range picks around an anchor, and a
 * confirmed delete recycles the selected source files. Most setters raise dependent properties and
 * refresh command availability, so state must change through the properties, not the fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels;

public sealed class ImportVerificationCoordinator : BaseViewModel
{
    private readonly IImportVerificationService _verificationService;
    private readonly IRecycleBinService _recycleBinService;
    /// <summary>
    /// Created fresh by each Start and disposed by the next one; CancelCommand signals it while a
    /// run is live.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Tile last toggled by a plain click, which range picks extend from; if it has left Tiles,
    /// IndexOf gives -1 and the range pick falls back to a single toggle.
    /// </summary>
    private VerificationTileViewModel? _selectionAnchor;
    private bool _hasSession;
    private bool _isPanelVisible;
    private bool _isRunning;
    private bool _isComplete;
    private int _processedCount;
    private int _totalCount;
    private int _errorCount;
    private int _warningCount;
    private bool _isDeleteConfirmVisible;
    private bool _isDeleting;

    public ObservableCollection<VerificationTileViewModel> Tiles { get; } = new();

    public ImportVerificationCoordinator(
        IImportVerificationService verificationService,
        IRecycleBinService recycleBinService)
    {
        _verificationService = verificationService;
        _recycleBinService = recycleBinService;

        // Start needs a session, no live run and an empty SourceWarning; the setters of those
        // values re-raise this CanExecute.
        StartCommand = new RelayCommand(Start, () => HasSession && !IsRunning && !HasSourceWarning);
        CancelCommand = new RelayCommand(() => _runCts?.Cancel(), () => IsRunning);
        ClosePanelCommand = new RelayCommand(() => IsPanelVisible = false);
        OpenPanelCommand = new RelayCommand(() => IsPanelVisible = true, () => HasSession);
        // Only opens the confirmation; the deletion itself runs from ConfirmDeleteCommand.
        RequestDeleteSourcesCommand = new RelayCommand(() => IsDeleteConfirmVisible = true, () => SelectedCount > 0 && !IsDeleting);
        CancelDeleteCommand = new RelayCommand(() => IsDeleteConfirmVisible = false);
        // No CanExecute here; DeleteSelectedSourcesAsync returns at once when nothing is selected.
        ConfirmDeleteCommand = new RelayCommand(async () =>
        {
            try
            {
                await DeleteSelectedSourcesAsync();
            }
            catch (Exception ex)
            {
                SummaryText = string.Format(Loc.Get("verifFailedFormat"), ex.Message);
            }
        });
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => SelectedCount > 0);

        // HasTiles is computed from Count, so every add, remove or clear must raise it.
        Tiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTiles));
    }

    /// <summary>
    /// Set by the view just before a tile click and consumed by ToggleTile, which resets it so one
    /// modifier press affects only one click.
    /// </summary>
    public bool RangeSelectModifier { get; set; }

    public string? SourceDirectory { get; private set; }
    public string? LibraryDirectory { get; private set; }

    public bool HasSession
    {
        get => _hasSession;
        private set
        {
            if (SetProperty(ref _hasSession, value))
            {
                RefreshCommands();
            }
        }
    }

    public bool IsPanelVisible
    {
        get => _isPanelVisible;
        set => SetProperty(ref _isPanelVisible, value);
    }

    private bool _includeChecksum = true;
    public bool IncludeChecksum
    {
        get => _includeChecksum;
        set => SetProperty(ref _includeChecksum, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (SetProperty(ref _isRunning, value))
            {
                OnPropertyChanged(nameof(SidebarVisible));
                OnPropertyChanged(nameof(ShowOptions));
                OnPropertyChanged(nameof(ShowResults));
                RefreshCommands();
            }
        }
    }

    public bool IsComplete
    {
        get => _isComplete;
        private set
        {
            if (SetProperty(ref _isComplete, value))
            {
                OnPropertyChanged(nameof(ShowOptions));
                OnPropertyChanged(nameof(ShowResults));
            }
        }
    }

    private string _sourceWarning = string.Empty;
    public string SourceWarning
    {
        get => _sourceWarning;
        private set
        {
            if (SetProperty(ref _sourceWarning, value))
            {
                OnPropertyChanged(nameof(HasSourceWarning));
                OnPropertyChanged(nameof(ShowOptions));
                ((RelayCommand)StartCommand).NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Any non-empty warning text, mobile source or missing folder, counts as a warning.
    /// </summary>
    public bool HasSourceWarning => _sourceWarning.Length > 0;

    /// <summary>
    /// The pre-run options card: hidden while a run is live, once it has
    /// completed, or when the source carries a warning.
    /// </summary>
    public bool ShowOptions => !IsRunning && !IsComplete && !HasSourceWarning;

    /// <summary>
    /// Results show only after a run has ended, whether it finished or failed.
    /// </summary>
    public bool ShowResults => IsComplete && !IsRunning;
    public bool SidebarVisible => IsRunning;

    private string _currentFile = string.Empty;
    public int ProcessedCount
    {
        get => _processedCount;
        private set
        {
            if (SetProperty(ref _processedCount, value))
            {
                OnPropertyChanged(nameof(ProgressText));
                OnPropertyChanged(nameof(SidebarText));
            }
        }
    }

    public int TotalCount
    {
        get => _totalCount;
        private set
        {
            if (SetProperty(ref _totalCount, value))
            {
                OnPropertyChanged(nameof(ProgressText));
                OnPropertyChanged(nameof(SidebarText));
            }
        }
    }

    public string CurrentFile
    {
        get => _currentFile;
        private set
        {
            if (SetProperty(ref _currentFile, value))
            {
                OnPropertyChanged(nameof(ProgressText));
            }
        }
    }

    /// <summary>
    /// CurrentFile raises only ProgressText, because SidebarText shows the counts alone.
    /// </summary>
    public string ProgressText => string.Format(Loc.Get("verifProgressFormat"), ProcessedCount, TotalCount, CurrentFile);
    public string SidebarText => string.Format(Loc.Get("verifSidebarFormat"), ProcessedCount, TotalCount);

    private string _summaryText = string.Empty;
    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public int ErrorCount
    {
        get => _errorCount;
        private set => SetProperty(ref _errorCount, value);
    }

    public int WarningCount
    {
        get => _warningCount;
        private set => SetProperty(ref _warningCount, value);
    }

    /// <summary>
    /// Counted on every read and never cached; OnTilePropertyChanged raises the change whenever a
    /// tile's IsSelected flips.
    /// </summary>
    public int SelectedCount => Tiles.Count(t => t.IsSelected);
    public bool HasSelection => SelectedCount > 0;
    public bool HasTiles => Tiles.Count > 0;

    public string SelectionText => string.Format(Loc.Get("verifSelectionFormat"), SelectedCount);

    public bool IsDeleteConfirmVisible
    {
        get => _isDeleteConfirmVisible;
        set
        {
            if (SetProperty(ref _isDeleteConfirmVisible, value))
            {
                // Re-raised when the dialog opens so the count it shows matches the selection at
                // that moment.
                OnPropertyChanged(nameof(DeleteConfirmText));
            }
        }
    }

    public string DeleteConfirmText => string.Format(Loc.Get("verifDeleteConfirmFormat"), SelectedCount);

    public bool IsDeleting
    {
        get => _isDeleting;
        private set
        {
            if (SetProperty(ref _isDeleting, value))
            {
                RefreshCommands();
            }
        }
    }

    public System.Windows.Input.ICommand StartCommand { get; }
    public System.Windows.Input.ICommand CancelCommand { get; }
    public System.Windows.Input.ICommand ClosePanelCommand { get; }
    public System.Windows.Input.ICommand OpenPanelCommand { get; }
    public System.Windows.Input.ICommand RequestDeleteSourcesCommand { get; }
    public System.Windows.Input.ICommand CancelDeleteCommand { get; }
    public System.Windows.Input.ICommand ConfirmDeleteCommand { get; }
    public System.Windows.Input.ICommand ClearSelectionCommand { get; }

    public void BeginSession(string sourceDirectory, string libraryDirectory, bool isMobileSource = false)
    {
        // A live run cannot be retargeted; the call only brings the panel back.
        if (IsRunning)
        {
            IsPanelVisible = true;
            return;
        }

        // Reopening the same folder pair keeps the existing results instead of wiping them.
        if (SourceDirectory == sourceDirectory && LibraryDirectory == libraryDirectory && HasSession)
        {
            IsPanelVisible = true;
            return;
        }

        SourceDirectory = sourceDirectory;
        LibraryDirectory = libraryDirectory;
        OnPropertyChanged(nameof(SourceDirectory));
        OnPropertyChanged(nameof(LibraryDirectory));
        // A mobile source takes precedence over the missing-folder check; either warning disables
        // Start and hides the options card.
        SourceWarning = isMobileSource
            ? Loc.VerifMobileSource
            : !Directory.Exists(sourceDirectory) ? Loc.VerifNoSource : string.Empty;
        // Handlers come off before Clear so discarded tiles can no longer change the selection
        // counters.
        foreach (var tile in Tiles)
        {
            tile.PropertyChanged -= OnTilePropertyChanged;
        }
        Tiles.Clear();
        OnTilePropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(VerificationTileViewModel.IsSelected)));
        _selectionAnchor = null;
        ProcessedCount = 0;
        TotalCount = 0;
        ErrorCount = 0;
        WarningCount = 0;
        SummaryText = string.Empty;
        IsComplete = false;
        HasSession = true;
        IsPanelVisible = true;
    }

    private void Start()
    {
        // Repeats the CanExecute guard in case Start is reached while a run is live or before a
        // session exists.
        if (SourceDirectory == null || LibraryDirectory == null || IsRunning)
        {
            return;
        }

        foreach (var tile in Tiles)
        {
            tile.PropertyChanged -= OnTilePropertyChanged;
        }
        Tiles.Clear();
        OnTilePropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(VerificationTileViewModel.IsSelected)));
        ProcessedCount = 0;
        TotalCount = 0;
        ErrorCount = 0;
        WarningCount = 0;
        SummaryText = string.Empty;
        IsComplete = false;
        IsRunning = true;

        // IsRunning was false, so the previous run's token is no longer needed.
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        var token = _runCts.Token;
        var options = new ImportVerificationOptions
        {
            IncludeChecksum = IncludeChecksum
        };

        var sourceDir = SourceDirectory;
        var libraryDir = LibraryDirectory;
        // Progress<T> captures the current synchronization context, so these callbacks and
        // OnFileResult run on the UI thread.
        var progress = new Progress<ImportVerificationProgress>(p =>
        {
            ProcessedCount = p.Processed;
            TotalCount = p.Total;
            CurrentFile = p.CurrentFile ?? string.Empty;
        });
        var fileResults = new Progress<ImportVerificationFileResult>(OnFileResult);

        // The task is not awaited; every outcome, success or exception, is reported back inside it
        // through the dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                var report = await _verificationService.VerifyAsync(
                    sourceDir, libraryDir, options, progress, fileResults, token);
                // Finish touches bound properties, so it must run on the UI thread.
                await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => Finish(report));
            }
            catch (Exception ex)
            {
                await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SummaryText = string.Format(Loc.Get("verifFailedFormat"), ex.Message);
                    IsRunning = false;
                    IsComplete = true;
                });
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Reached once per checked file, in the service's order. CheckFailed counts as an error,
    /// SameNameDifferentContent as a warning, and every other status counts as neither.
    /// </summary>
    private void OnFileResult(ImportVerificationFileResult result)
    {
        var tile = new VerificationTileViewModel(result, ToggleTile);
        tile.PropertyChanged += OnTilePropertyChanged;
        Tiles.Add(tile);
        if (result.Status == ImportVerificationFileStatus.Error)
        {
            ErrorCount++;
        }
        else if (result.Status == ImportVerificationFileStatus.Warning)
        {
            WarningCount++;
        }

        // Not awaited, so the tile shows at once and its thumbnail arrives later.
        tile.LoadThumbnailAsync();
    }

    private void ToggleTile(VerificationTileViewModel tile)
    {
        var rangeSelect = RangeSelectModifier;
        RangeSelectModifier = false;

        // When no range can be built, the click falls through and is treated as a plain toggle.
        if (rangeSelect && TrySelectRangeTo(tile))
        {
            return;
        }

        // Plain clicks on unselectable tiles do nothing and leave the anchor where it was.
        if (!tile.IsSelectable)
        {
            return;
        }

        tile.IsSelected = !tile.IsSelected;
        _selectionAnchor = tile;
    }

    private bool TrySelectRangeTo(VerificationTileViewModel target)
    {
        // With no anchor yet, the first selected tile serves; with nothing selected there is no
        // range.
        var anchor = _selectionAnchor ?? Tiles.FirstOrDefault(t => t.IsSelected);
        if (anchor == null)
        {
            return false;
        }

        var from = Tiles.IndexOf(anchor);
        var to = Tiles.IndexOf(target);
        if (from < 0 || to < 0)
        {
            return false;
        }

        // Anchor at index 7 and a click on index 3 become from = 3, to = 7, so the loop covers 3
        // to 7 in either click direction.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        // A range only adds to the selection: it never clears tiles and never moves the anchor.
        for (var i = from; i <= to; i++)
        {
            if (Tiles[i].IsSelectable)
            {
                Tiles[i].IsSelected = true;
            }
        }

        return true;
    }

    private void ClearSelection()
    {
        foreach (var tile in Tiles)
        {
            tile.IsSelected = false;
        }
    }

    /// <summary>
    /// Only IsSelected matters here; the tile's other property changes do not affect any selection
    /// display or command.
    /// </summary>
    private void OnTilePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VerificationTileViewModel.IsSelected))
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionText));
        ((RelayCommand)RequestDeleteSourcesCommand).NotifyCanExecuteChanged();
        ((RelayCommand)ClearSelectionCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Already-verified files count as good. Example: 40 verified plus 10 already verified out of
    /// 52 scanned, with 2 error files, gives the issues format with 50, 52 and 2.
    /// </summary>
    private void Finish(ImportVerificationReport report)
    {
        IsRunning = false;
        IsComplete = true;
        SummaryText = report.ErrorFileCount == 0
            ? string.Format(Loc.Get("verifSummaryOkFormat"), report.VerifiedCount + report.AlreadyVerifiedCount, report.TotalScanned)
            : string.Format(Loc.Get("verifSummaryIssuesFormat"), report.VerifiedCount + report.AlreadyVerifiedCount, report.TotalScanned, report.ErrorFileCount);
    }

    private async Task DeleteSelectedSourcesAsync()
    {
        // The dialog closes first, so it is gone even when the selection turns out to be empty.
        IsDeleteConfirmVisible = false;
        // Paths are collected before the await, so tiles selected during the delete are not
        // included.
        var paths = Tiles.Where(t => t.IsSelected).Select(t => t.SourcePath).ToList();
        if (paths.Count == 0)
        {
            return;
        }

        IsDeleting = true;
        try
        {
            // The recycle call runs off the UI thread; its result is treated as the paths that
            // were actually recycled.
            var recycled = await Task.Run(() => _recycleBinService.SendToRecycleBin(paths));
            // Matching ignores case, so a returned path that differs only in case from a tile's
            // SourcePath still removes that tile.
            var recycledSet = new HashSet<string>(recycled, StringComparer.OrdinalIgnoreCase);
            // Loop over Tiles (not `paths`) so exactly the recycled ones leave — no index
            // compensation, and a file already gone from the source stays in the list to fix.
            foreach (var tile in Tiles.Where(t => recycledSet.Contains(t.SourcePath)).ToList())
            {
                // The tile is flagged before it is unsubscribed and removed from the collection.
                tile.IsSourceDeleted = true;
                tile.PropertyChanged -= OnTilePropertyChanged;
                Tiles.Remove(tile);
            }
            OnTilePropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(VerificationTileViewModel.IsSelected)));
        }
        finally
        {
            // Runs even when the recycle call throws, so the delete command becomes available
            // again.
            IsDeleting = false;
        }
    }

    /// <summary>
    /// These four commands depend on HasSession, IsRunning or IsDeleting; ClearSelectionCommand
    /// depends only on the selection and is refreshed from OnTilePropertyChanged.
    /// </summary>
    private void RefreshCommands()
    {
        ((RelayCommand)StartCommand).NotifyCanExecuteChanged();
        ((RelayCommand)CancelCommand).NotifyCanExecuteChanged();
        ((RelayCommand)OpenPanelCommand).NotifyCanExecuteChanged();
        ((RelayCommand)RequestDeleteSourcesCommand).NotifyCanExecuteChanged();
    }
}
