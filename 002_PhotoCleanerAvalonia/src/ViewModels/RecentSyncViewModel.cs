/*
 * Drives the recent-photos screen: it takes entries received in the last seven days from the
 * recent-sync service, filters them by media type, library and whether the file still exists, and
 * shows them page by page as sessions per device or source, split wherever the time gap is large.
 * RefreshAsync and LoadMoreAsync both feed RebuildSessions. RebuildSessions regroups the loaded
 * prefix of _allFiltered into Sessions and into the flat list _flat, which selection, range
 * selection, the viewer and deletion all work from. Copy and move go through a picker that
 * snapshots the chosen photos and copies them through the transfer service. A move then passes the
 * copied sources to the same confirmation card that delete uses. A confirmed delete does its file
 * work on a background thread and then prunes every list in place instead of reloading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Desktop.Services;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Services;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// Besides the grid, it holds the state for several overlays: the viewer with its filmstrip, the
/// transfer picker, the delete confirmation card and a timed toast. Visibility flags such as
/// MainContentVisible, GridToastVisible and ShowSelectionToolbar are derived from these, so each
/// setter that changes one of them raises change notices for the derived properties too.
/// </summary>
public class RecentSyncViewModel : BaseViewModel, IGridSelectionViewModel
{
    /// <summary>
    /// Entries received earlier than this many days before now are never fetched in RefreshAsync.
    /// </summary>
    private const int RetentionDays = 7;
    /// <summary>
    /// Within one source, a gap between consecutive entries larger than this starts a new session
    /// in GroupIntoSessions.
    /// </summary>
    private const double SessionGapMinutes = 20;
    /// <summary>
    /// The first page size, and the minimum number of entries a refresh keeps loaded.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Each later LoadMoreAsync adds this many entries to the loaded prefix.
    /// </summary>
    private const int PageIncrement = 50;
    /// <summary>
    /// Files go to the recycle bin in batches of this size so the progress bar moves per batch; for
    /// example, 120 photos give batches of 50, 50 and 20.
    /// </summary>
    private const int RecycleProgressChunkSize = 50;

    private readonly INavigationService _navigationService;
    private readonly IRecentSyncService _recentSyncService;
    private readonly IDeviceRegistryService _deviceRegistry;
    private readonly ILibraryService _libraryService;
    private readonly ILibraryContentService _libraryContentService;
    private readonly ILibraryTransferService _libraryTransferService;
    private readonly IDialogService _dialogService;
    private readonly IMediaProcessor _mediaProcessor;
    private readonly IRecycleBinService _recycleBinService;
    private readonly DeleteProgressViewModel _deleteProgress;
    private readonly IDirectoryConfigService _configService;
    private readonly SlideshowViewModel? _slideshow;

    /// <summary>
    /// Blocks a second copy or move from starting while one is awaiting the transfer service.
    /// </summary>
    private bool _isTransferring;
    private bool _transferPickerVisible;
    private bool _transferPickerIsMove;
    /// <summary>
    /// Every library as a transfer option, with the default library flagged; rebuilt when the
    /// library list changes.
    /// </summary>
    private List<LibraryTransferOption> _allTransferOptions = new();
    /// <summary>
    /// Snapshot of the photos taken when the picker opened, so selection changes made while the
    /// picker is shown do not change what gets transferred.
    /// </summary>
    private List<SyncedPhotoViewModel> _pendingTransferPhotos = new();

    /// <summary>
    /// Set by the view just before a click and cleared by ToggleSelection, so the range modifier
    /// applies to exactly one click.
    /// </summary>
    public bool RangeSelectModifier { get; set; }

    /// <summary>
    /// The loaded photos in on-screen order (sessions in order, newest first inside each), which
    /// range selection and the viewer index into.
    /// </summary>
    private List<SyncedPhotoViewModel> _flat = new();

    /// <summary>
    /// The first few libraries usable as a copy/move target (source libraries excluded), shown as
    /// shortcuts; the full list is kept aside so the filter can search beyond them.
    /// </summary>
    public ObservableCollection<LibraryTransferOption> TransferTargetLibraries { get; } = new();
    /// <summary>
    /// Libraries offered beyond the three shortcuts, or every match once filter text has been
    /// typed.
    /// </summary>
    public ObservableCollection<LibraryTransferOption> TransferOtherLibraries { get; } = new();

    /// <summary>
    /// The transfer options left after removing the selection's source libraries; both picker lists
    /// are drawn from this.
    /// </summary>
    private List<LibraryTransferOption> _transferCandidates = new();
    /// <summary>
    /// Written straight to the field when the picker opens, so reopening starts with an empty
    /// filter without firing the setter.
    /// </summary>
    private string _transferFilterText = string.Empty;

    /// <summary>True when there are more libraries than the recent shortcuts to pick from.</summary>
    public bool HasOtherTransferLibraries => TransferOtherLibraries.Count > 0;

    /// <summary>
    /// Each change in the text rebuilds the filterable list at once.
    /// </summary>
    public string TransferFilterText
    {
        get => _transferFilterText;
        set
        {
            if (SetProperty(ref _transferFilterText, value))
                ApplyTransferFilter();
        }
    }

    /// <summary>
    /// Rebuilds TransferOtherLibraries from _transferCandidates on every keystroke and raises
    /// HasOtherTransferLibraries, because a collection change alone does not update that derived
    /// flag.
    /// </summary>
    private void ApplyTransferFilter()
    {
        TransferOtherLibraries.Clear();
        var filter = TransferFilterText.Trim();
        // With no text, the list continues after the shortcuts so none appears twice; with text,
        // all candidates are searched, shortcuts included, by display name or directory path,
        // ignoring case.
        var others = filter.Length == 0
            ? _transferCandidates.Skip(TransferTargetLibraries.Count) // recents already shown as shortcuts
            : _transferCandidates.Where(o => o.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                             || o.Library.DirectoryPath.Contains(filter, StringComparison.OrdinalIgnoreCase));
        foreach (var option in others)
            TransferOtherLibraries.Add(option);
        OnPropertyChanged(nameof(HasOtherTransferLibraries));
    }

    /// <summary>
    /// Picking a library from the filterable combo directly starts the copy/move —
    /// no separate Confirm click.
    /// </summary>
    public LibraryTransferOption? SelectedOtherLibrary
    {
        // Always reads null, so the combo never keeps a selection and picking the same library
        // again still reaches the setter.
        get => null;
        set
        {
            if (value == null)
                return;
            // Read before hiding the picker, the same as in PickTransferLibraryCommand.
            var move = TransferPickerIsMove;
            TransferPickerVisible = false;
            // Raised so the bound combo re-reads null and clears its shown choice.
            OnPropertyChanged(nameof(SelectedOtherLibrary));
            // Started without awaiting; TransferSelectedAsync handles its own busy flag and
            // toasts.
            _ = TransferSelectedAsync(value.Library, move);
        }
    }

    public bool IsTransferring
    {
        get => _isTransferring;
        private set => SetProperty(ref _isTransferring, value);
    }

    public bool TransferPickerVisible
    {
        get => _transferPickerVisible;
        private set => SetProperty(ref _transferPickerVisible, value);
    }

    public bool TransferPickerIsMove
    {
        get => _transferPickerIsMove;
        private set => SetProperty(ref _transferPickerIsMove, value);
    }

    private string _transferContextText = "";

    public string TransferContextText
    {
        get => _transferContextText;
        private set => SetProperty(ref _transferContextText, value);
    }

    public ObservableCollection<SyncSessionViewModel> Sessions { get; } = new();
    public ObservableCollection<string> LibraryFilterOptions { get; } = new();

    private List<SyncedPhotoEntry> _allFiltered = new(); // every match, newest first; Sessions only renders the loaded page
    /// <summary>
    /// Photo view models keyed by file path; cleared on refresh but kept across LoadMoreAsync, so
    /// already shown photos keep their view model and thumbnail.
    /// </summary>
    private readonly Dictionary<string, SyncedPhotoViewModel> _materialized = new();

    // --- media type filter ------------------------------------------------------------

    private string _mediaTypeFilter = "all"; // all / photo / video
    /// <summary>
    /// These three flags are raised together in SetMediaType, so the radio-style buttons stay in
    /// step.
    /// </summary>
    public bool IsMediaAll => _mediaTypeFilter == "all";
    public bool IsMediaPhoto => _mediaTypeFilter == "photo";
    public bool IsMediaVideo => _mediaTypeFilter == "video";

    public LibraryFilterPickerViewModel LibraryPicker { get; }

    /// <summary>
    /// Holds a display name, not an id; the library it refers to is looked up by name in
    /// SelectedFilterLibrary.
    /// </summary>
    public string LibraryFilter
    {
        get => _libraryFilter;
        set
        {
            // Setting the same value again neither syncs the picker nor refreshes.
            if (!SetProperty(ref _libraryFilter, value))
                return;
            LibraryPicker.SelectedEntry = SelectedFilterLibrary;
            // Started without awaiting; the version counter in RefreshAsync drops the result of
            // any older refresh still running.
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Null means no library filter: this covers an unset value and the localized "all" label.
    /// Otherwise it is the first library whose display name equals the filter, ignoring case.
    /// </summary>
    private LibraryEntry? SelectedFilterLibrary =>
        string.IsNullOrEmpty(_libraryFilter) || _libraryFilter == LocalizationManager.Instance.LibFilterAll
            ? null
            : _libraryService.Libraries.FirstOrDefault(l =>
                string.Equals(DisplayName(l), _libraryFilter, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Read by SelectedFilterLibrary and BuildLibraryFilterOptions before any value has been
    /// assigned.
    /// </summary>
    private string _libraryFilter;

    private bool _selectionMode;

    public bool SelectionMode
    {
        get => _selectionMode;
        private set
        {
            if (SetProperty(ref _selectionMode, value))
            {
                OnPropertyChanged(nameof(ShowSelectionToolbar));
            }
        }
    }

    private string _summaryText = "";

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    private string _selectionText = "";

    public string SelectionText
    {
        get => _selectionText;
        private set => SetProperty(ref _selectionText, value);
    }

    private bool _isEmpty;

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => SetProperty(ref _isEmpty, value);
    }

    /// <summary>
    /// Both flags walk every loaded tile on each read; NotifySelectionChanged raises them whenever
    /// the selection changes.
    /// </summary>
    public bool HasAnySelection => Sessions.SelectMany(s => s.Items).Any(t => t.IsSelected);
    public bool HasSingleSelection => Sessions.SelectMany(s => s.Items).Count(t => t.IsSelected) == 1;

    /// <summary>
    /// Dragging a photo that is not selected drags only that photo; dragging a selected one drags
    /// the whole current selection.
    /// </summary>
    public IReadOnlyList<string> DragFilePaths(SyncedPhotoViewModel photo)
    {
        if (!photo.IsSelected)
        {
            return new List<string> { photo.FilePath };
        }
        return Sessions.SelectMany(s => s.Items).Where(t => t.IsSelected).Select(t => t.Photo.FilePath).ToList();
    }

    /// <summary>
    /// The selection toolbar is hidden while the viewer covers the grid, even when selection mode
    /// is on.
    /// </summary>
    public bool ShowSelectionToolbar => SelectionMode && !ViewerVisible;

    private bool _isLoadingMore;

    public bool IsLoadingMore
    {
        get => _isLoadingMore;
        private set => SetProperty(ref _isLoadingMore, value);
    }

    private bool _hasMore;

    public bool HasMore
    {
        get => _hasMore;
        private set => SetProperty(ref _hasMore, value);
    }

    // bumped on every refresh so a stale background filter can't overwrite a newer one
    private int _refreshVersion;
    /// <summary>
    /// How many entries of _allFiltered are rendered; RefreshAsync keeps this number across
    /// refreshes, capped by the new match count.
    /// </summary>
    private int _loadedCount;
    /// <summary>
    /// True from the start of a refresh until the latest refresh finishes.
    /// </summary>
    private bool _isFiltering;

    public bool IsFiltering
    {
        get => _isFiltering;
        private set => SetProperty(ref _isFiltering, value);
    }

    private bool _infoPanelVisible;

    public bool InfoPanelVisible
    {
        get => _infoPanelVisible;
        private set => SetProperty(ref _infoPanelVisible, value);
    }

    // --- viewer -----------------------------------------------------------------------

    private bool _viewerVisible;

    /// <summary>
    /// Toggling the viewer changes three derived visibilities, so all three are raised from here.
    /// </summary>
    public bool ViewerVisible
    {
        get => _viewerVisible;
        private set
        {
            if (SetProperty(ref _viewerVisible, value))
            {
                OnPropertyChanged(nameof(GridToastVisible));
                OnPropertyChanged(nameof(MainContentVisible));
                OnPropertyChanged(nameof(ShowSelectionToolbar));
            }
        }
    }

    private SyncedPhotoViewModel? _viewerPhoto;

    public SyncedPhotoViewModel? ViewerPhoto
    {
        get => _viewerPhoto;
        private set => SetProperty(ref _viewerPhoto, value);
    }

    public ObservableCollection<SyncedPhotoViewModel> ViewerFilmstrip { get; } = new();

    /// <summary>
    /// Snapshot of _flat taken when the viewer opens; loading more pages later does not change what
    /// the viewer steps through.
    /// </summary>
    private List<SyncedPhotoViewModel> _viewerList = new();
    /// <summary>
    /// Index into _viewerList of the photo shown, kept in range by Step, JumpTo and
    /// AdvanceViewerAfterDelete.
    /// </summary>
    private int _viewerIndex;

    public bool ViewerHasPrev => _viewerIndex > 0;
    public bool ViewerHasNext => _viewerIndex < _viewerList.Count - 1;
    /// <summary>
    /// One-based position text; for example, index 2 in a list of 12 reads "3 / 12".
    /// </summary>
    public string ViewerPosition => _viewerList.Count == 0 ? "" : $"{_viewerIndex + 1} / {_viewerList.Count}";

    // --- delete confirmation ----------------------------------------------------------

    private bool _confirmVisible;

    /// <summary>
    /// Showing the card hides the main content through MainContentVisible.
    /// </summary>
    public bool ConfirmVisible
    {
        get => _confirmVisible;
        private set
        {
            if (SetProperty(ref _confirmVisible, value))
            {
                OnPropertyChanged(nameof(MainContentVisible));
            }
        }
    }

    private string _confirmTitle = "";

    public string ConfirmTitle
    {
        get => _confirmTitle;
        private set => SetProperty(ref _confirmTitle, value);
    }

    private string _confirmBody = "";

    public string ConfirmBody
    {
        get => _confirmBody;
        private set => SetProperty(ref _confirmBody, value);
    }

    /// <summary>
    /// Changing the checkbox on the card rewrites the title and body, because the wording depends
    /// on whether files leave the disk.
    /// </summary>
    public bool DeleteFromDisk
    {
        get => _deleteFromDisk;
        set
        {
            if (SetProperty(ref _deleteFromDisk, value))
            {
                UpdateConfirmText();
            }
        }
    }

    private bool _deleteFromDisk;

    /// <summary>
    /// The photos the open confirmation card refers to; ConfirmDeleteAsync swaps in an empty list
    /// before doing any work.
    /// </summary>
    private List<SyncedPhotoViewModel> _pendingDeletePhotos = new();

    /// <summary>When set, the delete confirmation follows a move into this library (same confirm card).</summary>
    private string? _confirmMoveTarget;

    /// <summary>Live photos are deletable like library tiles.</summary>
    public bool ShowLiveActions => true;

    public bool ShowRestore => false;

    public ICommand RestoreSelectionCommand { get; } = new RelayCommand(() => { }); // no-op, so bindings to RecentSyncViewModel still resolve

    // --- toast ------------------------------------------------------------------------

    private bool _toastVisible;

    public bool ToastVisible
    {
        get => _toastVisible;
        private set
        {
            if (SetProperty(ref _toastVisible, value))
            {
                OnPropertyChanged(nameof(GridToastVisible));
            }
        }
    }

    /// <summary>
    /// The grid toast stays hidden while the viewer is open, even while ToastVisible is true.
    /// </summary>
    public bool GridToastVisible => ToastVisible && !ViewerVisible;

    private string _toastText = "";

    public string ToastText
    {
        get => _toastText;
        private set => SetProperty(ref _toastText, value);
    }

    /// <summary>
    /// The timer of the toast now shown; cancelled when a newer toast replaces it.
    /// </summary>
    private CancellationTokenSource? _toastCts;

    /// <summary>
    /// The grid and toolbar show only when neither the viewer nor the confirmation card covers
    /// them.
    /// </summary>
    public bool MainContentVisible => !ViewerVisible && !ConfirmVisible;

    // --- density ----------------------------------------------------------------------

    private int _gridDensity = 7;
    /// <summary>
    /// Holds the default until the first real width arrives in UpdateGridWidth.
    /// </summary>
    private double _tileSize = 116;
    private const double DefaultCellSize = 124; // the default tile cell size
    private const int MinGridDensity = 3;       // the most zoomed-in the grid gets

    /// <summary>The column count that yields the default tile size — zoom range is [3, default + 2].</summary>
    private int? _defaultDensity;
    /// <summary>
    /// Last width received; changes under half a pixel are ignored in UpdateGridWidth.
    /// </summary>
    private double _gridWidth;

    public int GridDensity => _gridDensity;
    public double TileSize
    {
        get => _tileSize;
        private set
        {
            if (SetProperty(ref _tileSize, value))
            {
                OnPropertyChanged(nameof(TileCellSize));
            }
        }
    }

    /// <summary>
    /// Adds the 8 units that UpdateGridWidth and ZoomGrid subtract from each column, so the cells
    /// fill the width.
    /// </summary>
    public double TileCellSize => TileSize + 8;

    /// <summary>Full-size thumbs when tiles are large, else the drawer-size ones.</summary>
    public bool UseLargeThumbs => _gridDensity < 5 || _tileSize >= 320;

    /// <summary>
    /// Decode size is twice the tile size, clamped to 320–1600; for example, a 134 tile gives 268,
    /// raised to 320, and a 900 tile gives 1800, lowered to 1600.
    /// </summary>
    private int LargeThumbDecodeSize => Math.Clamp((int)(_tileSize * 2), 320, 1600);

    /// <summary>
    /// Recomputes the tile size whenever the grid width really changes. Thumbnails are reloaded
    /// only when the change crosses the large-thumbnail boundary.
    /// </summary>
    public void UpdateGridWidth(double width)
    {
        if (width <= 0 || Math.Abs(width - _gridWidth) < 0.5)
        {
            return;
        }
        _gridWidth = width;
        // the first real width sets the default column count (i.e. the default tile size)
        _defaultDensity ??= Math.Max(MinGridDensity, (int)Math.Floor(width / DefaultCellSize));
        // Clamps a stored density that is now out of range; for example, a width of 1000 gives a
        // default of floor(1000/124) = 8, so the range is 3 to 10.
        _gridDensity = Math.Clamp(_gridDensity, MinGridDensity, _defaultDensity.Value + 2);
        var wasLarge = UseLargeThumbs;
        // Tile size is the column width minus the cell margin, never below 48; for example, 1000 /
        // 7 columns gives floor(142.8) - 8 = 134.
        TileSize = Math.Max(48, Math.Floor(width / _gridDensity) - 8);
        // The flag is read before and after resizing, so the thumbnails are reloaded only when the
        // resize changed it.
        if (wasLarge != UseLargeThumbs)
        {
            OnPropertyChanged(nameof(UseLargeThumbs));
            ReloadTileImages();
        }
    }

    /// <summary>Ctrl+wheel over the grid: delta &lt; 0 zooms in (fewer columns, bigger tiles), &gt; 0 zooms out.</summary>
    public void ZoomGrid(int delta)
    {
        // Zooming does nothing until a real width has set the default density.
        if (_defaultDensity == null || _gridWidth <= 0)
            return;
        // The delta is added to the column count and clamped to the same range as in
        // UpdateGridWidth. For example, at width 1000 going from 7 to 6 columns gives tiles of
        // floor(1000/6) - 8 = 158.
        var target = Math.Clamp(_gridDensity + delta, MinGridDensity, _defaultDensity.Value + 2);
        if (target == _gridDensity)
            return;

        // Read before the density changes, because UseLargeThumbs depends on both the density and
        // the tile size.
        var wasLarge = UseLargeThumbs;
        _gridDensity = target;
        OnPropertyChanged(nameof(GridDensity));
        TileSize = Math.Max(48, Math.Floor(_gridWidth / _gridDensity) - 8);

        if (wasLarge != UseLargeThumbs)
        {
            OnPropertyChanged(nameof(UseLargeThumbs));
            ReloadTileImages();
        }
    }

    /// <summary>
    /// Reloads the thumbnail of every loaded photo at the current large or small setting; each call
    /// is started without awaiting.
    /// </summary>
    private void ReloadTileImages()
    {
        foreach (var photo in Sessions.SelectMany(s => s.Items).Select(t => t.Photo))
        {
            photo.LoadThumbnailAsync(UseLargeThumbs, LargeThumbDecodeSize);
        }
    }

    public ICommand ExitSelectionCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand RequestDeleteSelectionCommand { get; }
    public ICommand ForceOpenViewerCommand { get; }
    public ICommand JumpToViewerPhotoCommand { get; }
    public ICommand ToggleSelectionCommand { get; }
    public ICommand ToggleInfoPanelCommand { get; }
    public ICommand ConfirmDeleteCommand { get; }
    public ICommand CancelDeleteCommand { get; }
    public ICommand CloseViewerCommand { get; }
    public ICommand ViewerPrevCommand { get; }
    public ICommand ViewerNextCommand { get; }
    public ICommand ViewerDeleteCommand { get; }
    public ICommand GoToImportCommand { get; }
    public ICommand ViewerShareCommand { get; }
    public ICommand OpenContainingFolderCommand { get; }
    public ICommand ViewerOpenCommand { get; }
    public ICommand PlayVideoCommand { get; }
    public ICommand SelectMediaTypeCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand LoadMoreCommand { get; }
    public ICommand OpenInLibraryCommand { get; }
    public ICommand OpenCopyPickerCommand { get; }
    public ICommand OpenMovePickerCommand { get; }
    public ICommand ViewerCopyToCommand { get; }
    public ICommand ViewerMoveToCommand { get; }
    public ICommand ViewerOpenInLibraryCommand { get; }
    public ICommand PickTransferLibraryCommand { get; }
    public ICommand CreateNewLibraryCommand { get; }
    public ICommand CancelTransferCommand { get; }
    public ICommand ViewerSlideshowCommand { get; }

    /// <summary>
    /// The slideshow is optional; without it StartSlideshow does nothing.
    /// </summary>
    public RecentSyncViewModel(
        INavigationService navigationService,
        IRecentSyncService recentSyncService,
        IDeviceRegistryService deviceRegistry,
        ILibraryService libraryService,
        ILibraryContentService libraryContentService,
        ILibraryTransferService libraryTransferService,
        IDialogService dialogService,
        IMediaProcessor mediaProcessor,
        IRecycleBinService recycleBinService,
        DeleteProgressViewModel deleteProgress,
        IDirectoryConfigService configService,
        SlideshowViewModel? slideshow = null)
    {
        _slideshow = slideshow;
        _navigationService = navigationService;
        _recentSyncService = recentSyncService;
        _deviceRegistry = deviceRegistry;
        _libraryContentService = libraryContentService;
        _libraryTransferService = libraryTransferService;
        _dialogService = dialogService;
        _mediaProcessor = mediaProcessor;
        _libraryService = libraryService;
        _recycleBinService = recycleBinService;
        _deleteProgress = deleteProgress;
        _configService = configService;
        // Choosing a library in the picker goes through the LibraryFilter setter, so the picker
        // and the combo options share one refresh path; a null library maps back to the "all"
        // label.
        LibraryPicker = new LibraryFilterPickerViewModel(_libraryService,
            lib =>
            {
                LibraryFilter = lib == null ? LocalizationManager.Instance.LibFilterAll : DisplayName(lib);
            });

        ExitSelectionCommand = new RelayCommand(ExitSelection);
        SelectAllCommand = new RelayCommand(ToggleSelectAll);
        // Deletion is requested by photo id, and RequestDelete looks the ids up in _flat again.
        RequestDeleteSelectionCommand = new RelayCommand(() =>
            RequestDelete(Sessions.SelectMany(s => s.Items).Where(t => t.IsSelected).Select(t => t.Photo.Id).ToList()));
        // Forced opening skips the selection-mode rule in OpenViewer, in which a plain tile click
        // toggles selection instead.
        ForceOpenViewerCommand = new RelayCommand<SyncPhotoTileViewModel>(tile => OpenViewer(tile, force: true));
        JumpToViewerPhotoCommand = new RelayCommand<SyncedPhotoViewModel>(JumpTo);
        ToggleSelectionCommand = new RelayCommand<SyncedPhotoViewModel>(ToggleSelection);
        ToggleInfoPanelCommand = new RelayCommand(() => InfoPanelVisible = !InfoPanelVisible);
        ConfirmDeleteCommand = new AsyncRelayCommand(ConfirmDeleteAsync);
        CancelDeleteCommand = new RelayCommand(() => ConfirmVisible = false);
        CloseViewerCommand = new RelayCommand(() => ViewerVisible = false);
        // Can-execute follows the viewer edges; NotifyViewerNav re-queries it after every move.
        ViewerPrevCommand = new RelayCommand(() => Step(-1), () => ViewerHasPrev);
        ViewerNextCommand = new RelayCommand(() => Step(1), () => ViewerHasNext);
        ViewerDeleteCommand = new RelayCommand(() =>
        {
            if (ViewerPhoto != null)
            {
                RequestDelete(new List<string> { ViewerPhoto.Id });
            }
        });
        GoToImportCommand = new RelayCommand(() => _navigationService.NavigateTo("Import"));
        ViewerShareCommand = new RelayCommand(() =>
        {
            if (ViewerPhoto != null)
            {
                MacShareSheet.ShareFile(ViewerPhoto.FilePath);
            }
        });
        OpenContainingFolderCommand = new RelayCommand(() =>
        {
            if (ViewerPhoto != null)
            {
                ShellCommands.OpenContainingFolder(ViewerPhoto.FilePath);
            }
        });
        ViewerOpenCommand = new RelayCommand(() => { if (ViewerPhoto != null) OpenWithDefaultApp(ViewerPhoto.FilePath); });
        PlayVideoCommand = new RelayCommand(() => { if (ViewerPhoto != null) OpenWithDefaultApp(ViewerPhoto.FilePath); });
        ViewerSlideshowCommand = new RelayCommand(StartSlideshow);
        SelectMediaTypeCommand = new RelayCommand<string>(id => { if (!string.IsNullOrEmpty(id)) SetMediaType(id); });
        RefreshCommand = new RelayCommand(() => { _ = RefreshAsync(); });
        LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync);
        OpenInLibraryCommand = new RelayCommand(() =>
        {
            var photo = Sessions.SelectMany(s => s.Items).Where(t => t.IsSelected).Select(t => t.Photo).FirstOrDefault();
            if (photo != null) OpenPhotoInLibrary(photo);
        });
        ViewerOpenInLibraryCommand = new RelayCommand(() => { if (ViewerPhoto != null) OpenPhotoInLibrary(ViewerPhoto); });
        OpenCopyPickerCommand = new RelayCommand(() => OpenTransferPicker(move: false));
        OpenMovePickerCommand = new RelayCommand(() => OpenTransferPicker(move: true));
        ViewerCopyToCommand = new RelayCommand(() => OpenViewerTransferPicker(move: false));
        ViewerMoveToCommand = new RelayCommand(() => OpenViewerTransferPicker(move: true));
        PickTransferLibraryCommand = new RelayCommand<LibraryTransferOption>(option =>
        {
            var move = TransferPickerIsMove;
            TransferPickerVisible = false;
            // A null option reaches TransferSelectedAsync, which returns at once.
            _ = TransferSelectedAsync(option?.Library, move);
        });
        CreateNewLibraryCommand = new AsyncRelayCommand(CreateNewLibraryAndTransferAsync);
        CancelTransferCommand = new RelayCommand(() => TransferPickerVisible = false);

        // The filter options and transfer targets are built before the first refresh, because both
        // are read during it.
        BuildLibraryFilterOptions();
        BuildTransferTargets();

        // Changes in the service are posted to the UI thread, because the refresh touches bound
        // collections.
        _recentSyncService.Changed += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        // A change in the library list rebuilds the filter options and transfer targets before
        // refreshing, so names and targets shown in sessions match the new list.
        _libraryService.Changed += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            BuildLibraryFilterOptions();
            BuildTransferTargets();
            _ = RefreshAsync();
        });

        // First load is started without awaiting; IsFiltering shows progress until it finishes.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Rebuilt from the current libraries each time; the picker later removes the sources from this
    /// list.
    /// </summary>
    private void BuildTransferTargets()
    {
        var defaultId = _libraryService.DefaultLibrary?.Id;
        _allTransferOptions = _libraryService.Libraries
            .Select(lib => new LibraryTransferOption(lib, DisplayName(lib), lib.Id == defaultId))
            .ToList();
    }

    private void OpenTransferPicker(bool move)
    {
        OpenTransferPicker(move, CurrentSelection());
    }

    /// <summary>
    /// Selected photos in on-screen order, read from the loaded tiles.
    /// </summary>
    private List<SyncedPhotoViewModel> CurrentSelection() =>
        Sessions.SelectMany(s => s.Items).Where(t => t.IsSelected).Select(t => t.Photo).ToList();

    /// <summary>Opens the destination library in the main window (navigates there).</summary>
    private void OpenLibraryAtPath(string libraryPath)
    {
        // Navigation passes the target view model to the callback, which picks the library only if
        // it is a LibraryViewModel.
        _navigationService.NavigateTo<LibraryViewModel>(vm =>
        {
            if (vm is LibraryViewModel library)
                library.SelectLibraryByPath(libraryPath);
        });
    }

    /// <summary>Opens the main Library view on this photo.</summary>
    private void OpenPhotoInLibrary(SyncedPhotoViewModel photo)
    {
        // The reveal is started without awaiting inside the navigation callback.
        _navigationService.NavigateTo<LibraryViewModel>(vm =>
        {
            if (vm is LibraryViewModel library)
                library.RevealPhotoAsync(photo.FilePath, photo.LibraryPath);
        });
    }

    /// <summary>
    /// From the viewer, the copy and move commands act on the current selection; with nothing
    /// selected they act on the photo shown.
    /// </summary>
    private void OpenViewerTransferPicker(bool move)
    {
        var selected = CurrentSelection();
        if (selected.Count == 0 && ViewerPhoto != null)
        {
            selected = new List<SyncedPhotoViewModel> { ViewerPhoto };
        }
        OpenTransferPicker(move, selected);
    }

    private void OpenTransferPicker(bool move, IReadOnlyList<SyncedPhotoViewModel> selected)
    {
        // With nothing to transfer the picker stays closed and keeps its earlier state.
        if (selected.Count == 0)
            return;
        _pendingTransferPhotos = selected.ToList();

        // exclude the source libraries (move/copy into itself makes no sense)
        var sourceIds = new HashSet<string>(selected.Select(p => p.LibraryId).Where(id => !string.IsNullOrEmpty(id)));
        // Libraries holding any selected photo are left out; photos without a library id exclude
        // nothing.
        var filtered = _allTransferOptions.Where(o => !sourceIds.Contains(o.Library.Id)).ToList();
        _transferCandidates = filtered;
        // Cleared before ApplyTransferFilter below, so the lists are built as if no text had been
        // typed.
        _transferFilterText = string.Empty;
        OnPropertyChanged(nameof(TransferFilterText));

        TransferTargetLibraries.Clear();
        // The first three remaining libraries become one-click shortcuts; ApplyTransferFilter then
        // lists the rest.
        foreach (var option in filtered.Take(3))
        {
            TransferTargetLibraries.Add(option);
        }
        ApplyTransferFilter();

        // Distinct source library names; the header names the source only when there is exactly
        // one.
        var sourceNames = selected
            .Select(p => p.LibraryName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .ToList();

        // One source library gives "from X" wording: the single-photo form for one photo, the
        // count form for several. Mixed or unknown sources fall back to the plain selected-count
        // text.
        TransferContextText = sourceNames.Count == 1
            ? (selected.Count == 1
                ? string.Format(LocalizationManager.Instance.TransferContext1FromFormat, sourceNames[0])
                : string.Format(LocalizationManager.Instance.TransferContextNFromFormat, selected.Count, sourceNames[0]))
            : (selected.Count == 1
                ? LocalizationManager.Instance.RecSelected1
                : string.Format(LocalizationManager.Instance.RecSelectedNFormat, selected.Count));

        // The mode is set before the picker is shown, so the first render shows the right wording.
        TransferPickerIsMove = move;
        TransferPickerVisible = true;
    }

    /// <summary>
    /// Lets the user pick a folder as a new target library and then runs the pending copy or move
    /// into it.
    /// </summary>
    private async Task CreateNewLibraryAndTransferAsync()
    {
        // Read before hiding the picker; the later awaits give the user time to do other things
        // first.
        var isMove = TransferPickerIsMove;
        TransferPickerVisible = false;

        var path = await _dialogService.BrowseFolderAsync(LocalizationManager.Instance.LibAddTitle);
        if (string.IsNullOrWhiteSpace(path))
            return;

        // A folder that is already a library stops here with a toast; nothing is transferred.
        if (_libraryService.FindByPath(path) is { } existing)
        {
            ShowToast(string.Format(LocalizationManager.Instance.LibExistsToastFormat, DisplayName(existing)));
            return;
        }

        var layoutPick = await _dialogService.ShowListSelectionAsync(
            LocalizationManager.Instance.LibLayoutPickTitle,
            new List<string>
            {
                LocalizationManager.Instance.LibLayoutByDate,
                LocalizationManager.Instance.LibLayoutPool
            },
            LocalizationManager.Instance.LibLayoutPickMessage);

        // Index 1 is the pool layout; index 0 is date folders, matching the order of the list
        // above. A dismissed dialog also answers 0, so it keeps the date folders.
        var layout = layoutPick == 1 ? LibraryLayout.Pool : LibraryLayout.ByDate;
        // AddOrGet registers the folder and returns the entry used as the transfer target.
        var target = _libraryService.AddOrGet(path, out _, layout);
        await TransferSelectedAsync(target, isMove);
    }

    /// <summary>
    /// Copies the pending photos into the target library. For a move, the sources that copied
    /// successfully are then handed to the delete confirmation.
    /// </summary>
    private async Task TransferSelectedAsync(LibraryEntry? target, bool move)
    {
        // Returns with no toast when there is no target or a transfer is already running.
        if (target == null || IsTransferring)
            return;

        var selected = _pendingTransferPhotos;
        if (selected.Count == 0)
            return;

        IsTransferring = true;
        try
        {
            var paths = selected.Select(p => p.FilePath).ToList();
            // A move also copies first; the sources are removed only through the confirmation card
            // afterwards.
            var result = await _libraryTransferService.CopyToLibraryAsync(paths, target.DirectoryPath, CancellationToken.None);
            var copied = result.SucceededSourcePaths.Count;

            // With nothing copied, selection mode ends and a failure toast is shown; partial
            // success is reported only by the copied count.
            if (copied == 0)
            {
                ExitSelection();
                ShowToast(LocalizationManager.Instance.TransferFailed);
                return;
            }

            // The target is touched only after a copy that moved at least one file.
            _libraryService.Touch(target.Id);
            var targetName = DisplayName(target);

            if (move)
            {
                // Paths are compared ignoring case, so the photos offered for deletion are exactly
                // the sources the service reports as copied.
                var succeededSet = new HashSet<string>(result.SucceededSourcePaths, StringComparer.OrdinalIgnoreCase);
                var photos = selected.Where(p => succeededSet.Contains(p.FilePath)).ToList();
                ExitSelection();
                // No toast here; the confirmation card names the target library instead.
                RequestDeleteAfterMove(photos, targetName);
                return;
            }

            ExitSelection();
            ShowToast(copied == 1
                ? string.Format(LocalizationManager.Instance.TransferCopied1Format, targetName)
                : string.Format(LocalizationManager.Instance.TransferCopiedNFormat, copied, targetName));
        }
        finally
        {
            IsTransferring = false;
        }
    }

    /// <summary>After a successful move, offer the same delete confirmation as Delete.</summary>
    private void RequestDeleteAfterMove(List<SyncedPhotoViewModel> photos, string targetLibraryName)
    {
        // If none of the photos copied, no card is shown.
        if (photos.Count == 0)
            return;

        // Setting the move target switches UpdateConfirmText to the move wording.
        _pendingDeletePhotos = photos;
        _confirmMoveTarget = targetLibraryName;
        // The checkbox starts from the saved setting each time; it is written to the field and
        // then raised by hand, because the setter would rebuild the text a second time.
        _deleteFromDisk = _configService.GetApplicationSettings()?.RemoveFromDisk ?? false;
        OnPropertyChanged(nameof(DeleteFromDisk));
        UpdateConfirmText();
        ConfirmVisible = true;
    }

    /// <summary>
    /// Builds the card title and body from the pending count, the move target and the disk
    /// checkbox; it is called again whenever the checkbox changes.
    /// </summary>
    private void UpdateConfirmText()
    {
        var count = _pendingDeletePhotos.Count;
        var t = LocalizationManager.Instance;

        // Move wording names the target library; the plural body does not include the count.
        if (_confirmMoveTarget != null)
        {
            ConfirmTitle = count == 1
                ? t.MoveDeleteTitle1
                : string.Format(t.MoveDeleteTitleNFormat, count);
            ConfirmBody = count == 1
                ? string.Format(
                    _deleteFromDisk ? t.MoveDeleteBody1Format : t.MoveDeleteBodyKeep1Format,
                    _confirmMoveTarget)
                : string.Format(
                    _deleteFromDisk ? t.MoveDeleteBodyNFormat : t.MoveDeleteBodyKeepNFormat,
                    _confirmMoveTarget);
            return;
        }

        // Plain delete wording picks singular or plural text and the disk or keep variant.
        ConfirmTitle = count == 1 ? t.DelTitle1 : string.Format(t.DelTitleNFormat, count);
        ConfirmBody = count == 1
            ? (_deleteFromDisk ? t.DelBody1 : t.DelBodyKeep1)
            : (_deleteFromDisk ? t.DelBodyN : t.DelBodyKeepN);
    }

    /// <summary>
    /// Stores the id as given; any value other than "photo" or "video" acts as "all" in
    /// MatchesMediaType.
    /// </summary>
    private void SetMediaType(string id)
    {
        _mediaTypeFilter = id;
        OnPropertyChanged(nameof(IsMediaAll));
        OnPropertyChanged(nameof(IsMediaPhoto));
        OnPropertyChanged(nameof(IsMediaVideo));
        // Refreshes at once, because filtering happens in RefreshAsync rather than on the loaded
        // page.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Unknown filter values match everything.
    /// </summary>
    private bool MatchesMediaType(bool isVideo) => _mediaTypeFilter switch
    {
        "photo" => !isVideo,
        "video" => isVideo,
        _ => true
    };

    /// <summary>
    /// With no library filter every entry matches; with a filter, an entry without a library id
    /// never matches.
    /// </summary>
    private bool MatchesLibrary(string? libraryId)
    {
        var filter = SelectedFilterLibrary;
        // Ids are compared ignoring case.
        return filter == null || (libraryId != null && string.Equals(libraryId, filter.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rebuilds the filter choices as "all" followed by every library's display name, and syncs the
    /// picker to the current filter.
    /// </summary>
    private void BuildLibraryFilterOptions()
    {
        var previous = _libraryFilter;
        LibraryFilterOptions.Clear();
        LibraryFilterOptions.Add(LocalizationManager.Instance.LibFilterAll);
        foreach (var lib in _libraryService.Libraries)
        {
            LibraryFilterOptions.Add(DisplayName(lib));
        }

        // The picker is rebuilt before its selection is set, so the entry it selects belongs to
        // the new list.
        LibraryPicker.Rebuild();
        LibraryPicker.SelectedEntry = SelectedFilterLibrary;

        // If the previous name is still offered it stays the filter; it is written to the field so
        // no refresh is started from here.
        if (previous != null && LibraryFilterOptions.Contains(previous))
        {
            _libraryFilter = previous; // rebuild without re-triggering the setter
        }
    }

    /// <summary>
    /// Falls back to a name derived from the directory path when the library has no name of its
    /// own.
    /// </summary>
    private static string DisplayName(LibraryEntry library) =>
        !string.IsNullOrWhiteSpace(library.Name) ? library.Name : LibraryPickerItemViewModel.GetDisplayName(library.DirectoryPath);

    /// <summary>
    /// Returns an empty string for a missing id or an unknown library, never null.
    /// </summary>
    private string ResolveLibraryName(string? libraryId)
    {
        if (string.IsNullOrEmpty(libraryId))
        {
            return string.Empty;
        }
        var library = _libraryService.FindById(libraryId);
        return library != null ? DisplayName(library) : string.Empty;
    }

    /// <summary>
    /// Resolves by library id first; if that fails, it uses the deepest registered library folder
    /// that contains the file, matched after trimming trailing separators and ignoring case.
    /// </summary>
    private string ResolveTargetLibraryName(SyncedPhotoEntry entry)
    {
        var byId = ResolveLibraryName(entry.LibraryId);
        if (!string.IsNullOrEmpty(byId))
        {
            return byId;
        }

        var root = FindLibraryOfFile(entry.FilePath);
        if (root == null)
        {
            return string.Empty;
        }

        var library = _libraryService.Libraries
            .FirstOrDefault(l => string.Equals(l.DirectoryPath.TrimEnd('\\', '/'), root, StringComparison.OrdinalIgnoreCase));
        return library != null ? DisplayName(library) : string.Empty;
    }

    /// <summary>
    /// Null when the id is empty or no longer registered, so callers can fall back to
    /// FindLibraryOfFile.
    /// </summary>
    private string? ResolveLibraryPath(string? libraryId) =>
        !string.IsNullOrEmpty(libraryId) ? _libraryService.FindById(libraryId)?.DirectoryPath : null;

    /// <summary>
    /// Returns the trimmed root of the deepest library containing the file, or null. A separator is
    /// added after the root, so "/lib2/a.jpg" does not match root "/lib". For roots "/lib" and
    /// "/lib/phone", the file "/lib/phone/a.jpg" picks "/lib/phone" because the longest root wins.
    /// </summary>
    private string? FindLibraryOfFile(string filePath)
    {
        return _libraryService.Libraries
            .Where(l => !string.IsNullOrWhiteSpace(l.DirectoryPath))
            .Select(l => l.DirectoryPath.TrimEnd('\\', '/'))
            .Where(root => filePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                          || filePath.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(root => root.Length).FirstOrDefault();
    }

    /// <summary>
    /// Reloads every match for the current filters and rebuilds the loaded page. If a newer refresh
    /// has started, this one's result is dropped.
    /// </summary>
    private async Task RefreshAsync()
    {
        // Each call takes a new version; for example, if refresh 3 is still checking files when
        // refresh 4 starts, 3 sees the mismatch and discards its list.
        var refresh = ++_refreshVersion;
        IsFiltering = true;
        try
        {
            var since = DateTime.UtcNow.AddDays(-RetentionDays);
            // Media type and library filters run on the calling thread; only the file-existence
            // check moves to the thread pool.
            var recent = _recentSyncService.GetSince(since)
                .Where(e => MatchesMediaType(MediaTypeHelper.IsVideoFile(e.FilePath)) && MatchesLibrary(e.LibraryId))
                .ToList();
            // Checking for files is I/O-bound, so the check runs with up to 32 in parallel;
            // ordering newest-first afterwards restores a stable order.
            var filtered = await Task.Run(() =>
                recent.AsParallel().WithDegreeOfParallelism(32).Where(e => File.Exists(e.FilePath))
                    .OrderByDescending(e => e.ReceivedAtUtc).ToList());
            if (refresh != _refreshVersion)
            {
                return;
            }
            _allFiltered = filtered;
            // Keeps the page the user had scrolled to, at least PageSize, capped by the new count;
            // for example, 250 loaded with 180 matches gives 180, and 0 loaded with 500 matches
            // gives 100.
            _loadedCount = Math.Min(Math.Max(_loadedCount, PageSize), _allFiltered.Count);
            // Every photo is re-created, so all tiles pick up the current library names and
            // thumbnails.
            _materialized.Clear(); // fresh VM set for this window
            // Only view models newly created by RebuildSessions are returned, and each starts its
            // own thumbnail load.
            foreach (var p in RebuildSessions())
            {
                p.LoadThumbnailAsync(UseLargeThumbs, LargeThumbDecodeSize);
            }
        }
        finally
        {
            // Only the latest refresh clears the busy flag, so an older one finishing first does
            // not hide the indicator.
            if (refresh == _refreshVersion)
            {
                IsFiltering = false;
            }
        }
    }

    /// <summary>
    /// Grows the loaded prefix and rebuilds; runs synchronously and returns a finished task.
    /// </summary>
    private Task LoadMoreAsync()
    {
        // A reentrant call while a page is being built is ignored.
        if (_isLoadingMore)
            return Task.CompletedTask;
        IsLoadingMore = true;
        try
        {
            // The first page is PageSize, and each later one is PageIncrement; for example, 100
            // loaded with 400 matches goes to 150.
            var step = _loadedCount == 0 ? PageSize : PageIncrement;
            _loadedCount = Math.Min(_loadedCount + step, _allFiltered.Count);
            // Earlier photos are reused from _materialized, so only the new ones load thumbnails.
            foreach (var p in RebuildSessions())
                p.LoadThumbnailAsync(UseLargeThumbs, LargeThumbDecodeSize);
        }
        finally
        {
            IsLoadingMore = false;
        }
        return Task.CompletedTask;
    }

    /// <summary>Rebuilds Sessions from the first <see cref="_loadedCount"/> entries of the filtered set.</summary>
    private List<SyncedPhotoViewModel> RebuildSessions()
    {
        // Sessions and _flat are rebuilt from scratch on every call, so the grouping always covers
        // the whole loaded prefix.
        Sessions.Clear();
        _flat.Clear();
        var newPhotos = new List<SyncedPhotoViewModel>();
        var loaded = _allFiltered.Take(_loadedCount).ToList();

        // Sessions come back newest first; _flat is filled in the same order, so it matches what
        // is drawn.
        foreach (var (key, anchor, group) in GroupIntoSessions(loaded))
        {
            var label = SessionLabel(key);
            // Each entry's library root is gathered by id, falling back to the containing folder,
            // and trimmed for comparison.
            var targetRoots = group
                .Select(e => ResolveLibraryPath(e.LibraryId) ?? FindLibraryOfFile(e.FilePath))
                .Where(p => p != null)
                .Select(p => p!.TrimEnd('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A session shows a target library only when every resolvable entry points to the same
            // root; mixed or unknown roots leave it blank.
            var targetLibrary = targetRoots.Count == 1
                ? _libraryService.Libraries.FirstOrDefault(l =>
                    string.Equals(l.DirectoryPath.TrimEnd('\\', '/'), targetRoots[0], StringComparison.OrdinalIgnoreCase))
                : null;

            var session = new SyncSessionViewModel
            {
                SourceLabel = label,
                Icon = SessionIcon(key),
                At = anchor,
                WhenText = WhenLabel(anchor),
                MetaText = $"{group.Count} {(group.Count == 1 ? LocalizationManager.Instance.LibPhoto1 : LocalizationManager.Instance.LibPhotoN)} · {LibraryViewModel.FormatSize(group.Sum(e => e.FileSizeBytes))}",
                TargetLibraryName = targetLibrary?.DirectoryPath != null ? DisplayName(targetLibrary) : "",
                TargetLibraryPath = targetLibrary?.DirectoryPath
            };
            // Each session gets its own toggle command bound to itself.
            session.ToggleGroupCommand = new RelayCommand(() => ToggleGroup(session));
            // The open-library button gets a command only when the session has one target library.
            if (session.TargetLibraryPath != null)
            {
                session.OpenTargetLibraryCommand = new RelayCommand(() => OpenLibraryAtPath(session.TargetLibraryPath));
            }

            foreach (var e in group.OrderByDescending(e => e.ReceivedAtUtc))
            {
                // A photo already built for this refresh is reused; a new one is added to the list
                // of photos that need thumbnails.
                if (!_materialized.TryGetValue(e.FilePath, out var photo))
                {
                    photo = new SyncedPhotoViewModel(e, label, ResolveTargetLibraryName(e), ResolveLibraryPath(e.LibraryId));
                    _materialized[e.FilePath] = photo;
                    newPhotos.Add(photo);
                }
                // The tile label is the photo's taken time in hours and minutes; a tile click
                // routes through OpenViewer, which toggles selection instead while in selection
                // mode.
                var tile = new SyncPhotoTileViewModel(photo, photo.Taken.ToString("HH:mm"),
                    ToggleTile, t => OpenViewer(t, force: false));
                session.Items.Add(tile);
                _flat.Add(photo);
            }
            Sessions.Add(session);
        }

        // HasMore compares with the full match count; IsEmpty is true only when nothing matched at
        // all, not when just the page is empty.
        HasMore = _loadedCount < _allFiltered.Count;
        IsEmpty = _allFiltered.Count == 0;
        UpdateSummary();
        return newPhotos;
    }

    // --- grouping ---------------------------------------------------------------------

    private static List<(string Key, DateTime At, List<SyncedPhotoEntry> Group)> GroupIntoSessions(IReadOnlyList<SyncedPhotoEntry> entries)
    {
        // Splits entries into runs per session key, each closed by a gap larger than
        // SessionGapMinutes, and sorts all runs by their newest entry.
        var sessions = new List<(string, DateTime, List<SyncedPhotoEntry>)>();
        foreach (var series in entries.GroupBy(SessionKey))
        {
            var current = new List<SyncedPhotoEntry>();
            DateTime? last = null;
            // Entries are walked newest first, so the gap is always measured back from the
            // previous, later entry.
            foreach (var e in series.OrderByDescending(e => e.ReceivedAtUtc).ToList())
            {
                // For example, entries of one key at 10:00, 9:50 and 9:20 differ by 10 then 30
                // minutes, giving one session with two entries and a second with the 9:20 entry.
                if (last != null && (last.Value - e.ReceivedAtUtc).TotalMinutes > SessionGapMinutes)
                {
                    // The anchor is the newest entry of the run, in local time, for WhenLabel and
                    // sorting.
                    sessions.Add((series.Key, current[0].ReceivedAtUtc.ToLocalTime(), current));
                    current = new List<SyncedPhotoEntry>();
                }
                current.Add(e);
                last = e.ReceivedAtUtc;
            }
            if (current.Count > 0)
            {
                // Closes the last open run of this key.
                sessions.Add((series.Key, current[0].ReceivedAtUtc.ToLocalTime(), current));
            }
        }
        // Sessions of different keys are interleaved by anchor, so the list reads newest first
        // across devices and sources.
        return sessions.OrderByDescending(s => s.Item2).ToList();
    }

    /// <summary>
    /// Photos from a mobile source are grouped per device; other sources are grouped by their
    /// normalized name. Both prefixes are four characters long, which SessionLabel and SessionIcon
    /// strip with key[4..].
    /// </summary>
    private static string SessionKey(SyncedPhotoEntry e) =>
        SyncedPhotoSource.Normalize(e.Source) == "mobile"
            ? $"dev:{e.DeviceId}"
            : $"src:{SyncedPhotoSource.Normalize(e.Source)}";

    private string SessionLabel(string key)
    {
        if (key.StartsWith("dev:", StringComparison.Ordinal))
        {
            // Device sessions are named by the device registry from the device id after the
            // prefix.
            return _deviceRegistry.GetDisplayName(key[4..]);
        }
        // Unknown sources get the import label.
        return key[4..] switch
        {
            "import" => LocalizationManager.Instance.RecSourceImport,
            "organize" => LocalizationManager.Instance.RecSourceOrganize,
            "transfer" => LocalizationManager.Instance.RecSourceTransfer,
            _ => LocalizationManager.Instance.RecSourceImport
        };
    }

    /// <summary>
    /// Picks the icon by the same key rules as SessionLabel; unknown sources fall back to the
    /// import icon.
    /// </summary>
    private static global::Avalonia.Media.StreamGeometry SessionIcon(string key)
    {
        if (key.StartsWith("dev:", StringComparison.Ordinal))
        {
            return IconResources.Resolve("IcoMobile");
        }
        return key[4..] switch
        {
            "import" => IconResources.Resolve("IcoImport"),
            "organize" => IconResources.Resolve("IcoOrganize"),
            "transfer" => IconResources.Resolve("IcoDirectories"),
            _ => IconResources.Resolve("IcoImport")
        };
    }

    /// <summary>
    /// Gives a relative label for the session time: minutes ago within the hour, then "today at" or
    /// "yesterday at", then a full weekday and date.
    /// </summary>
    private static string WhenLabel(DateTime at)
    {
        var loc = LocalizationManager.Instance;
        var culture = loc.Culture;
        // Whole minutes, truncated; a time 30 seconds ago gives 0.
        var elapsed = (int)(DateTime.Now - at).TotalMinutes;
        // Below one hour the count is raised to at least 1, so a fresh session never reads "0
        // minutes ago".
        if (elapsed < 60)
        {
            return string.Format(culture, loc.TimeMinAgo, Math.Max(1, elapsed));
        }
        // Formatted with the UI culture, so the names of days and months follow the chosen
        // language.
        var time = at.ToString("HH:mm", culture);
        if (at.Date == DateTime.Today)
        {
            return string.Format(culture, loc.TimeTodayAt, time);
        }
        if (at.Date == DateTime.Today.AddDays(-1))
        {
            return string.Format(culture, loc.TimeYesterdayAt, time);
        }
        return at.ToString("dddd d MMMM, HH:mm", culture);
    }

    /// <summary>
    /// Rewrites the header line from the loaded page: photos shown, sessions and total size.
    /// Entries not yet loaded are not counted.
    /// </summary>
    private void UpdateSummary()
    {
        var photos = _flat.Count;
        var sessions = Sessions.Count;
        SummaryText = $"{photos} {(photos == 1 ? LocalizationManager.Instance.LibPhoto1 : LocalizationManager.Instance.LibPhotoN)} · {sessions} {(sessions == 1 ? LocalizationManager.Instance.RecSync1 : LocalizationManager.Instance.RecSyncN)} · {LibraryViewModel.FormatSize(_flat.Sum(p => p.Bytes))}";
        // The selection text depends on the tiles now loaded, so it is rebuilt together with the
        // summary.
        NotifySelectionChanged();
    }

    /// <summary>
    /// Updates the selection text and raises the selection flags; it must run after any change to a
    /// tile's IsSelected, because tiles do not notify this view model.
    /// </summary>
    private void NotifySelectionChanged()
    {
        var selected = Sessions.SelectMany(s => s.Items).Where(t => t.IsSelected).ToList();
        SelectionText = selected.Count == 1
            ? LocalizationManager.Instance.RecSelected1
            : string.Format(LocalizationManager.Instance.RecSelectedNFormat, selected.Count);
        OnPropertyChanged(nameof(HasAnySelection));
        OnPropertyChanged(nameof(HasSingleSelection));
    }

    /// <summary>
    /// Leaves selection mode and clears every tile; the range anchor is kept.
    /// </summary>
    private void ExitSelection()
    {
        SelectionMode = false;
        foreach (var tile in Sessions.SelectMany(s => s.Items))
        {
            tile.IsSelected = false;
        }
        NotifySelectionChanged();
    }

    /// <summary>
    /// If every tile is already selected it clears them all; otherwise it selects all and turns on
    /// selection mode.
    /// </summary>
    private void ToggleSelectAll()
    {
        var all = Sessions.SelectMany(s => s.Items).ToList();
        // An empty grid counts as not all selected, so nothing changes and selection mode stays as
        // it is.
        var allSelected = all.Count > 0 && all.All(t => t.IsSelected);
        if (!allSelected && all.Count > 0)
        {
            SelectionMode = true;
        }
        foreach (var tile in all)
        {
            tile.IsSelected = !allSelected;
        }
        NotifySelectionChanged();
    }

    /// <summary>
    /// Adapter from a tile click to photo selection.
    /// </summary>
    private void ToggleTile(SyncPhotoTileViewModel? tile)
    {
        if (tile != null)
        {
            ToggleSelection(tile.Photo);
        }
    }

    /// <summary>
    /// The last photo toggled by a single click; a shift-click range starts here.
    /// </summary>
    private SyncedPhotoViewModel? _selectionAnchor;

    /// <summary>
    /// Turns on selection mode and either extends a range or flips one photo, moving the anchor to
    /// it.
    /// </summary>
    private void ToggleSelection(SyncedPhotoViewModel? photo)
    {
        if (photo == null)
        {
            return;
        }
        SelectionMode = true;

        var rangeSelect = RangeSelectModifier;
        RangeSelectModifier = false;
        // When no range can be formed, the click falls through to a plain toggle.
        if (rangeSelect && TrySelectRangeTo(photo))
        {
            NotifySelectionChanged();
            return;
        }

        photo.IsSelected = !photo.IsSelected;
        // Only a plain toggle moves the anchor, so a series of shift-clicks keeps ranging from the
        // same start.
        _selectionAnchor = photo;
        NotifySelectionChanged();
    }

    /// <summary>
    /// Shift-click range: selects every photo between the anchor
    /// and the target in flat order, across sessions too.
    /// </summary>
    private bool TrySelectRangeTo(SyncedPhotoViewModel target)
    {
        // Without an anchor the range starts at the first selected photo in on-screen order.
        var anchor = _selectionAnchor ?? _flat.FirstOrDefault(p => p.IsSelected);
        if (anchor == null)
            return false;

        // A photo no longer in _flat, such as a deleted anchor, makes the range fail and the click
        // becomes a plain toggle.
        var a = _flat.IndexOf(anchor);
        var b = _flat.IndexOf(target);
        if (a < 0 || b < 0)
            return false;

        // Swapped so the loop runs forward whichever way the user clicked.
        if (a > b)
            (a, b) = (b, a);

        // The range only adds to the selection; for example, anchor index 5 and target 2 select
        // indices 2 to 5 and deselect nothing.
        for (var i = a; i <= b; i++)
            _flat[i].IsSelected = true;
        return true;
    }

    /// <summary>
    /// Selects the whole session, or clears it if every tile in it is already selected.
    /// </summary>
    private void ToggleGroup(SyncSessionViewModel? session)
    {
        if (session == null)
        {
            return;
        }
        SelectionMode = true;
        var allSelected = session.Items.All(t => t.IsSelected);
        foreach (var tile in session.Items)
        {
            tile.IsSelected = !allSelected;
        }
        NotifySelectionChanged();
    }

    /// <summary>
    /// Opens the plain delete card for the given ids.
    /// </summary>
    private void RequestDelete(List<string> ids)
    {
        // Ids are matched ignoring case.
        var idSet = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        // Only photos in the loaded page can be pending, so ids not in _flat are dropped.
        var photos = _flat.Where(p => idSet.Contains(p.Id)).ToList();
        if (photos.Count == 0)
        {
            return;
        }
        _pendingDeletePhotos = photos;
        _confirmMoveTarget = null; // plain delete, not the move-then-delete flow
        // As in RequestDeleteAfterMove, the disk choice is reset from settings and raised by hand
        // before the text is built.
        _deleteFromDisk = _configService.GetApplicationSettings()?.RemoveFromDisk ?? false;
        OnPropertyChanged(nameof(DeleteFromDisk));
        UpdateConfirmText();
        ConfirmVisible = true;
    }

    /// <summary>
    /// Runs the confirmed delete: file work and index updates go to a background thread, then every
    /// in-memory list is pruned and a result toast is shown.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        ConfirmVisible = false;
        // The pending list is taken and replaced at once, so a second run finds it empty and
        // returns.
        var photos = _pendingDeletePhotos;
        _pendingDeletePhotos = new();
        if (photos.Count == 0)
        {
            return;
        }

        // The checkbox value is read once, so the flag used for file work and for the toast is the
        // same.
        var deleteFromDisk = DeleteFromDisk;
        if (deleteFromDisk)
        {
            _deleteProgress.Begin(photos.Count);
        }
        try
        {
            // Returns the entries to drop and their ids; when deleting from disk, files the
            // recycle bin did not accept are in neither.
            var (pending, removedIds) = await Task.Run(() => DeletePhotoFiles(photos, deleteFromDisk));
            _recentSyncService.RemoveByFilePath(pending.Select(p => p.FilePath));
            // Library indexes are updated per library root on the thread pool; entries whose
            // library cannot be resolved are skipped here.
            await Task.Run(() =>
            {
                foreach (var libraryGroup in pending.GroupBy(p => ResolveLibraryPath(p.LibraryId) ?? FindLibraryOfFile(p.FilePath)))
                {
                    if (libraryGroup.Key != null)
                    {
                        _libraryContentService.RemoveEntries(libraryGroup.Key, libraryGroup.Select(p => p.FilePath));
                    }
                }
            });

            // The lists are pruned in place instead of refreshing, so the loaded page and scroll
            // position stay.
            _allFiltered.RemoveAll(e => removedIds.Contains(e.FilePath));
            foreach (var id in removedIds)
            {
                _materialized.Remove(id);
            }
            _flat.RemoveAll(p => removedIds.Contains(p.Id));
            // Tiles and sessions are walked backwards, so each RemoveAt leaves the indices still
            // to visit unchanged; sessions left empty are dropped.
            for (var i = Sessions.Count - 1; i >= 0; i--)
            {
                var session = Sessions[i];
                for (var j = session.Items.Count - 1; j >= 0; j--)
                {
                    if (removedIds.Contains(session.Items[j].Photo.Id))
                    {
                        session.Items.RemoveAt(j);
                    }
                }
                if (session.Items.Count == 0)
                {
                    Sessions.RemoveAt(i);
                }
            }
            // The summary is rebuilt after pruning, so the counts and size match what is left.
            UpdateSummary();

            // The viewer moves on only if the photo it shows was deleted; otherwise it stays where
            // it is.
            if (ViewerVisible && ViewerPhoto != null && removedIds.Contains(ViewerPhoto.Id))
            {
                AdvanceViewerAfterDelete(removedIds);
            }
            // Selection mode ends after every delete, even when some files failed.
            ExitSelection();

            var t = LocalizationManager.Instance;
            // Photos the recycle bin did not take count as failed, and any failure replaces the
            // success toast.
            var failed = photos.Count - removedIds.Count;
            ShowToast(failed > 0
                ? (failed == 1 ? t.ToastDelFailed1 : string.Format(t.ToastDelFailedNFormat, failed))
                : removedIds.Count == 1
                    ? (deleteFromDisk ? t.ToastDel1 : t.ToastRemovedKeep1)
                    : string.Format(deleteFromDisk ? t.ToastDelNFormat : t.ToastRemovedKeepNFormat, removedIds.Count));
        }
        finally
        {
            _deleteProgress.End();
        }
    }

    /// <summary>
    /// Sends the photos to the recycle bin when deleting from disk, and collects the entries
    /// (and ids) of the photos that can be removed from the lists.
    /// </summary>
    private (List<SyncedPhotoEntry> Pending, HashSet<string> RemovedIds) DeletePhotoFiles(List<SyncedPhotoViewModel> photos, bool deleteFromDisk)
    {
        // Paths the recycle bin reports as moved, compared ignoring case.
        var movedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (deleteFromDisk)
        {
            // Chunked so the progress bar, started in ConfirmDeleteAsync, advances after each
            // batch.
            foreach (var batch in photos.Select(p => p.FilePath).Chunk(RecycleProgressChunkSize))
            {
                // SendToRecycleBin returns the paths it moved; only these count as deleted.
                foreach (var movedPath in _recycleBinService.SendToRecycleBin(batch))
                {
                    movedIds.Add(movedPath);
                }
                // Progress advances by the whole batch size, whatever part of the batch the
                // recycle bin moved.
                _deleteProgress.Advance(batch.Length);
            }
        }

        var entriesToRemove = new List<SyncedPhotoEntry>();
        var removedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var photo in photos)
        {
            // When deleting from disk, a photo whose file did not move stays in every list; when
            // keeping files, every photo is removed from the lists.
            if (deleteFromDisk && !movedIds.Contains(photo.FilePath))
            {
                continue;
            }
            entriesToRemove.Add(photo.ToEntry());
            removedIds.Add(photo.Id);
            if (deleteFromDisk)
            {
                // Cached thumbnails are removed only when the file itself is gone.
                TryDeleteCachedThumbnail(photo);
            }
        }
        return (entriesToRemove, removedIds);
    }

    /// <summary>
    /// Deletes a photo's cached thumbnail file from disk (best-effort; silent if it
    /// can't be removed).
    /// </summary>
    private static void TryDeleteCachedThumbnail(SyncedPhotoViewModel photo)
    {
        try
        {
            // The thumbnail path stored on the photo is used when that file exists; otherwise the
            // thumbnail is looked up from the photo's file path.
            var thumbPath = !string.IsNullOrEmpty(photo.ThumbPath) && File.Exists(photo.ThumbPath)
                ? photo.ThumbPath
                : InternalFolderHelper.GetExistingThumbnailPath(photo.FilePath);
            if (thumbPath != null)
            {
                File.Delete(thumbPath);
            }
        }
        catch
        {
            // Thumbnail is an internal cache file; failing to delete it must not block the delete.
        }
    }

    /// <summary>
    /// Keeps the viewer on the same index after a delete, clamped to the new end, or closes it when
    /// nothing is left.
    /// </summary>
    private void AdvanceViewerAfterDelete(HashSet<string> deletedIds)
    {
        var previousIndex = _viewerIndex;
        // The filmstrip is pruned backwards by id to match _viewerList.
        _viewerList.RemoveAll(p => deletedIds.Contains(p.Id));
        for (var i = ViewerFilmstrip.Count - 1; i >= 0; i--)
        {
            if (deletedIds.Contains(ViewerFilmstrip[i].Id))
            {
                ViewerFilmstrip.RemoveAt(i);
            }
        }

        if (_viewerList.Count == 0)
        {
            ViewerVisible = false;
            ViewerPhoto = null;
            return;
        }

        // For example, viewing index 2 of 5 shows the next photo, which moves into index 2;
        // viewing index 4 of 5 moves back to index 3.
        _viewerIndex = Math.Min(previousIndex, _viewerList.Count - 1);
        SetCurrentPhoto(_viewerList[_viewerIndex]);
        ViewerPhoto!.LoadFullImageAsync();
        ViewerPhoto.LoadMetadataAsync();
        NotifyViewerNav();
    }

    /// <summary>
    /// Shows a toast for six seconds; a newer toast cancels the older one's timer, so the older
    /// timer never hides the newer text.
    /// </summary>
    private async void ShowToast(string text)
    {
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _toastCts = cts;
        ToastText = text;
        ToastVisible = true;
        try
        {
            // A cancelled delay throws; the catch below swallows it and leaves the newer toast
            // visible.
            await Task.Delay(TimeSpan.FromSeconds(6), cts.Token);
            if (!cts.IsCancellationRequested)
            {
                ToastVisible = false;
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// In selection mode a plain click toggles the tile; force opens the viewer anyway.
    /// </summary>
    private void OpenViewer(SyncPhotoTileViewModel? tile, bool force = false)
    {
        if (tile == null)
        {
            return;
        }
        if (SelectionMode && !force)
        {
            ToggleTile(tile);
            return;
        }
        OpenViewerOnPhoto(tile.Photo);
    }

    /// <summary>
    /// Opens the viewer over the whole loaded page, positioned on the given photo.
    /// </summary>
    private void OpenViewerOnPhoto(SyncedPhotoViewModel? photo)
    {
        // A copy of _flat, so the filmstrip and stepping ignore later page loads until the viewer
        // is opened again.
        _viewerList = _flat.ToList();
        ViewerFilmstrip.Clear();
        foreach (var p in _viewerList)
        {
            ViewerFilmstrip.Add(p);
        }

        // A missing or unknown photo falls back to the first one.
        _viewerIndex = photo != null ? _viewerList.FindIndex(p => p.Id == photo.Id) : -1;
        if (_viewerIndex < 0)
        {
            _viewerIndex = 0;
        }

        SetCurrentPhoto(_viewerList.Count > 0 ? _viewerList[_viewerIndex] : null);
        // An empty page leaves the viewer hidden.
        ViewerVisible = ViewerPhoto != null;
        if (ViewerPhoto != null)
        {
            ViewerPhoto.LoadFullImageAsync();
            ViewerPhoto.LoadMetadataAsync();
        }
        NotifyViewerNav();
    }

    /// <summary>
    /// Starts the slideshow from the viewer's list at its current index; nothing happens without a
    /// slideshow or before the viewer has been filled.
    /// </summary>
    private void StartSlideshow()
    {
        if (_slideshow == null || _viewerList.Count == 0)
        {
            return;
        }
        // Each slide reads and toggles selection through the grid's own logic, so choices made in
        // the slideshow appear in the grid.
        var slides = _viewerList
            .Select(p => new PhotoCleaner.Avalonia.Models.SlideItem(p.FilePath, p.IsVideo)
            {
                GetSelected = () => p.IsSelected,
                ToggleSelect = () => ToggleSelection(p)
            })
            .ToList();
        _slideshow.Start(slides, _viewerIndex);
    }

    /// <summary>
    /// Moves by a relative offset; a move out of range is ignored. Each move loads the full image
    /// and metadata of the new photo.
    /// </summary>
    private void Step(int delta)
    {
        var target = _viewerIndex + delta;
        if (target < 0 || target >= _viewerList.Count)
        {
            return;
        }
        _viewerIndex = target;
        SetCurrentPhoto(_viewerList[_viewerIndex]);
        ViewerPhoto!.LoadFullImageAsync();
        ViewerPhoto.LoadMetadataAsync();
        NotifyViewerNav();
    }

    /// <summary>
    /// Filmstrip click: turns the photo's position into a relative step, so loading and navigation
    /// state follow one path.
    /// </summary>
    private void JumpTo(SyncedPhotoViewModel? photo)
    {
        if (photo == null)
        {
            return;
        }
        // Photos not in the viewer snapshot are ignored.
        var index = _viewerList.FindIndex(p => p.Id == photo.Id);
        if (index >= 0)
        {
            Step(index - _viewerIndex);
        }
    }

    /// <summary>
    /// Moves the IsCurrent flag, so at most one photo is marked current for the filmstrip.
    /// </summary>
    private void SetCurrentPhoto(SyncedPhotoViewModel? photo)
    {
        if (ViewerPhoto != null)
        {
            ViewerPhoto.IsCurrent = false;
        }
        ViewerPhoto = photo;
        if (ViewerPhoto != null)
        {
            ViewerPhoto.IsCurrent = true;
        }
    }

    /// <summary>
    /// Opens the file with its associated application through the shell; missing files are skipped
    /// and any launch failure is ignored.
    /// </summary>
    private static void OpenWithDefaultApp(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                ShellCommands.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Raises the edge and position properties and re-queries can-execute on the prev and next
    /// commands, which do not watch the index on their own.
    /// </summary>
    private void NotifyViewerNav()
    {
        OnPropertyChanged(nameof(ViewerHasPrev));
        OnPropertyChanged(nameof(ViewerHasNext));
        OnPropertyChanged(nameof(ViewerPosition));
        (ViewerPrevCommand as RelayCommand)?.NotifyCanExecuteChanged();
        (ViewerNextCommand as RelayCommand)?.NotifyCanExecuteChanged();
    }
}
