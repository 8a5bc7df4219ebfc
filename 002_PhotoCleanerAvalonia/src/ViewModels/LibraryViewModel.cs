/*
 * Drives a virtualized, date-grouped grid of library media, along with its timeline scale, in-page
 * viewer, transfer picker and the delete or restore confirmations. A refresh resolves the period,
 * media and library filters and gathers matching index entries from the content service into
 * _allFiltered, sorted by capture time. It then materializes the first batch as photo view-models
 * in _flat, and RebuildRows turns _flat into row groups that the Rows collection builds lazily
 * through CreateRow. Background scans of incomplete indexes post batches back to the UI thread,
 * where MergeScanBatch folds them in only while their query generation is current and the page is
 * active. Selection, viewer navigation, transfers and deletions all act on _flat, so entries
 * beyond the loaded batch are out of their reach until LoadMore extends it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Services;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace PhotoCleaner.Avalonia.ViewModels;

// Photos page: the files in the configured library folders, in date groups
// (Today / Yesterday / day, or month), with a zoom toolbar, a timeline scale,
// period / media / library filters and batched loading. A click opens the viewer
// state inside the page; selections can be copied or moved to another library,
// deleted, or — for recently removed entries — restored.
public class LibraryViewModel : BaseViewModel, IGridSelectionViewModel
{
    private readonly INavigationService _navigationService;
    private readonly ILibraryService _libraryService;
    private readonly ILibraryContentService _libraryContentService;
    private readonly ILibraryTransferService _libraryTransferService;
    private readonly IDialogService _dialogService;
    private readonly IClipboardService _clipboardService;
    private readonly IRecycleBinService _recycleBinService;
    private readonly LibraryScanStatusViewModel _scanStatus;
    private readonly DeleteProgressViewModel _deleteProgress;
    private readonly IDirectoryConfigService _configService;
    private readonly IRecentSyncService _recentSyncService;
    private readonly SlideshowViewModel? _slideshow;

    // Selection → library copy/move. Filtered to targets != source library.
    private List<LibraryTransferOption> _allTransferOptions = new();
    /// <summary>
    /// Snapshot of the photos the transfer picker was opened for. TransferSelectedAsync reads this
    /// list, not the live selection, so changing the selection while the picker is open doesn't
    /// change what gets copied or moved.
    /// </summary>
    private List<LibraryPhotoViewModel> _pendingTransferPhotos = new();
    private bool _isTransferring;
    private bool _transferPickerVisible;
    private bool _transferPickerIsMove;
    private string _transferContextText = "";
    /// <summary>
    /// Bounds for the custom period. They are kept while another period is active and are only read
    /// by RefreshFilteredAsync when the period is custom.
    /// </summary>
    private DateTimeOffset? _customFrom;
    private DateTimeOffset? _customTo;
    // Period id. "all" = no filter; today/d7/d30/month/year = presets;
    // "custom" = use CustomFrom/CustomTo (inclusive dates; empty bound = open).
    private string _period = "all";

    // Media kind: all = photos+videos, photo/video = just that kind, deleted =
    // browse recently-removed index entries.
    private string _mediaTypeFilter = "all";
    /// <summary>
    /// Holds a dropdown label, never a path: either the localized all-libraries label or a
    /// FilterLabel result. SelectedFilterLibrary turns it back into a library through
    /// _filterLibraryByLabel, and an unknown label resolves to no library.
    /// </summary>
    private string _libraryFilter;
    /// <summary>
    /// True only inside BuildLibraryFilterOptions. While it is set, the LibraryFilter setter still
    /// updates the picker but skips persisting and refreshing, so clearing and refilling the option
    /// list can't start a query.
    /// </summary>
    private bool _updatingFilterOptions;
    private readonly Dictionary<string, LibraryEntry> _filterLibraryByLabel = new(StringComparer.OrdinalIgnoreCase);

    private bool _isEmpty;
    private string _totalText = "";
    private string _selectionText = "";
    private bool _isLoadingMore;
    private bool _hasMore;
    private bool _groupByDay;
    private bool _sortOldestFirst;
    /// <summary>
    /// Length of the prefix of _allFiltered that is materialized into _flat. Each refresh resets it
    /// to one batch, and LoadMore grows it by PhotoBatchSize, capped at the result count; with 1000
    /// results it goes 300, 600, 900, 1000.
    /// </summary>
    private int _loadedEntryCount;
    private const int PhotoBatchSize = 300;

    /// <summary>
    /// Number of virtual rows. Row 0 is the page header, each group adds one header row plus its
    /// photo rows, and a trailing load-more row is added while HasMore; the count is zero when
    /// nothing is loaded.
    /// </summary>
    private int _rowCount;
    /// <summary>
    /// Bumped on every timeline-scale rebuild so the view redraws the marks even when their values
    /// haven't changed.
    /// </summary>
    private int _jumpScaleVersion;
    private double _jumpScrollFraction;
    private double _jumpTimelineFraction;
    /// <summary>
    /// The filmstrip shows at most 60 photos before the current one and 140 starting at it, so it
    /// never holds more than 200 items.
    /// </summary>
    private const int ViewerFilmstripBeforeCount = 60;
    private const int ViewerFilmstripAfterCount = 140;

    /// <summary>
    /// Incremented by every refresh that doesn't preserve it. Scan batches tagged with an older
    /// value are dropped in OnScanBatch, and only the refresh holding the latest value clears
    /// IsFiltering.
    /// </summary>
    private int _queryGeneration;
    private bool _pageActive;
    /// <summary>
    /// Set when a scan batch arrives while the page is inactive. The next activation re-runs the
    /// query instead of replaying the skipped batches.
    /// </summary>
    private bool _scanBacklog;
    /// <summary>
    /// Set on deactivation when at least one active tile had a bitmap to release, so activation
    /// knows it has to reload them.
    /// </summary>
    private bool _thumbnailsReleased;
    /// <summary>
    /// Last photo toggled by a plain click, used as the fixed end of a shift-click range. Range
    /// selection itself leaves it unchanged.
    /// </summary>
    private LibraryPhotoViewModel? _selectionAnchor;
    private bool _viewerVisible;
    private int _viewerIndex;
    private LibraryPhotoViewModel? _viewerPhoto;
    private bool _confirmVisible;
    private bool _toastVisible;
    private bool _infoPanelVisible;
    private const int RecycleProgressChunkSize = 50;

    /// <summary>
    /// Every entry matching the current query, paired with its library and kept in the current sort
    /// order; _flat holds view-models for a prefix of it.
    /// </summary>
    private List<(LibraryEntry Library, LibraryContentEntry Entry)> _allFiltered = new();
    private List<LibraryPhotoViewModel> _flat = new();
    /// <summary>
    /// View-model cache keyed by file path. LoadMore, re-sorting and scan merges reuse existing
    /// view-models along with their selection and bitmaps; every refresh clears it.
    /// </summary>
    private readonly Dictionary<string, LibraryPhotoViewModel> _materialized = new();
    /// <summary>
    /// Groups in ascending row and entry order with no gaps. GroupForRow and RowIndexForEntryIndex
    /// binary-search this list and depend on that order.
    /// </summary>
    private readonly List<LibraryRowGroupInfo> _rowGroups = new();
    /// <summary>
    /// Photos whose grid row the view currently realizes. These are the tiles reloaded on a
    /// size-class change and released when the page deactivates.
    /// </summary>
    private readonly HashSet<LibraryPhotoViewModel> _activeGridPhotos = new();
    private readonly HashSet<LibraryPhotoViewModel> _activeFilmstripPhotos = new();
    /// <summary>
    /// At most one delayed release per photo. Cancelling the token keeps the photo's thumbnail when
    /// it becomes active again within the grace period.
    /// </summary>
    private readonly Dictionary<LibraryPhotoViewModel, CancellationTokenSource> _pendingThumbnailReleases = new();
    private string _currentJumpMonthLabel = "";
    /// <summary>
    /// Sorted distinct (year, month) pairs spanning the timeline scale, read from the libraries'
    /// indexes on refresh and extended by scan batches. When empty, TimelineMonthsForScale derives
    /// the months from _allFiltered instead.
    /// </summary>
    private List<(int Year, int Month)> _timelineMonths = new();

    // Libraries with a background scan in flight. Scans run independently of
    // the query that started them, so toggling a filter doesn't restart them.
    private readonly HashSet<string> _scanningLibraries = new();
    // Only one library drive-walk runs at a time.
    private readonly SemaphoreSlim _backgroundScanGate = new(1, 1);

    // Path set for every row in _allFiltered. Membership check is O(1) so
    // MergeScanBatch can stay O(batch) instead of O(currentRows) per batch.
    private HashSet<string> _entryPaths = new(StringComparer.OrdinalIgnoreCase);
    private List<LibraryPhotoViewModel> _viewerList = new();
    private List<LibraryPhotoViewModel> _pendingDeletePhotos = new();
    private string _confirmTitle = "";
    private string _confirmBody = "";
    private string _toastText = "";

    /// <summary>
    /// Set by the view just before a click. ToggleSelection reads it and resets it to false, so it
    /// affects only that one click.
    /// </summary>
    public bool RangeSelectModifier { get; set; }

    /// <summary>
    /// Virtual row list: its count comes from _rowCount and each row is built on demand by
    /// CreateRow. RebuildRows resets it after regrouping.
    /// </summary>
    public LibraryRowsCollection Rows { get; }

    public ObservableCollection<LibraryJumpMarkViewModel> JumpMarks { get; } = new();
    public ObservableCollection<string> LibraryFilterOptions { get; } = new();
    public ObservableCollection<LibraryPhotoViewModel> ViewerFilmstrip { get; } = new();
    public ObservableCollection<LibraryTransferOption> TransferTargetLibraries { get; } = new();
    public ObservableCollection<LibraryTransferOption> TransferOtherLibraries { get; } = new();
    private List<LibraryTransferOption> _transferCandidates = new();
    private string _transferFilterText = string.Empty;
    public string TransferFilterText
    {
        get => _transferFilterText;
        set
        {
            // Refilters the searchable list only when the text actually changes.
            if (SetProperty(ref _transferFilterText, value)) ApplyTransferFilter();
        }
    }

    /// <summary>
    /// With an empty filter, the searchable list shows the candidates after the first three, which
    /// already appear as quick buttons. With text, it searches all candidates, those three
    /// included, by display name or folder path. For example, five candidates and no filter leave
    /// the fourth and fifth in the list.
    /// </summary>
    private void ApplyTransferFilter()
    {
        var filter = TransferFilterText.Trim();
        TransferOtherLibraries.Clear();
        var source = filter.Length == 0
            ? _transferCandidates.Skip(3)
            : _transferCandidates.Where(o =>
                o.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || o.Library.DirectoryPath.Contains(filter, StringComparison.OrdinalIgnoreCase));
        foreach (var o in source) TransferOtherLibraries.Add(o);
        OnPropertyChanged(nameof(HasOtherTransferLibraries));
    }

    public bool HasOtherTransferLibraries => TransferOtherLibraries.Count > 0;

    /// <summary>
    /// Acts as a command rather than a selection. The getter always returns null, so the list never
    /// keeps a highlighted item, and the setter raises a change to clear the highlight after
    /// starting the transfer. The move flag is read before the picker is hidden.
    /// </summary>
    public LibraryTransferOption? SelectedOtherLibrary
    {
        get => null;
        set
        {
            if (value == null) return;
            var move = TransferPickerIsMove;
            TransferPickerVisible = false;
            OnPropertyChanged(nameof(SelectedOtherLibrary));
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

    /// <summary>
    /// Receives the grid's scroll position from the view. NaN becomes 0, other values are clamped
    /// to 0..1, and only an actual change recomputes the month label and timeline marker.
    /// </summary>
    public double JumpScrollFraction
    {
        get => _jumpScrollFraction;
        set
        {
            // Guard against NaN — it would corrupt the timeline math below.
            value = double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
            if (!SetProperty(ref _jumpScrollFraction, value)) return;
            UpdateCurrentJumpMonth(value);
        }
    }

    public double JumpTimelineFraction
    {
        get => _jumpTimelineFraction;
        private set => SetProperty(ref _jumpTimelineFraction, value);
    }

    public string CurrentJumpMonthLabel
    {
        get => _currentJumpMonthLabel;
        private set => SetProperty(ref _currentJumpMonthLabel, value);
    }

    public int JumpScaleVersion
    {
        get => _jumpScaleVersion;
        private set => SetProperty(ref _jumpScaleVersion, value);
    }

    // Blank space above the grid that makes room for the filter bar, which is
    // otherwise a translucent overlay. The view measures the filter bar and
    // pushes its height here; the spacer row scrolls with the grid so it doesn't
    // leave a gap after the filter bar hides on scroll-down.
    public double FilterSpacerHeight
    {
        get => _filterSpacerHeight;
        private set => SetProperty(ref _filterSpacerHeight, value);
    }

    internal void UpdateFilterSpacerHeight(double height)
    {
        // Heights of one pixel or less are treated as not yet measured. Changes within half a
        // pixel are ignored, so repeated measurements of the same height don't write back into the
        // layout.
        if (height <= 1 || Math.Abs(height - FilterSpacerHeight) <= 0.5) return;
        FilterSpacerHeight = height;
        // The spacer sits in the header row; push the live value into the row
        // already materialized there (cached rows otherwise keep the old height).
        if (Rows.Count > 0 && Rows[0] is LibraryHeaderRowViewModel header)
            header.FilterSpacerHeight = height;
    }

    /// <summary>
    /// JumpToRowRequested always carries a row index clamped to the current row count.
    /// RowLayoutInvalidated fires after width, density or sort changes alter the row heights or
    /// order.
    /// </summary>
    public event Action<int>? JumpToRowRequested;
    public event Action<int>? RevealRowRequested;
    public event Action? RowLayoutInvalidated;

    public string TransferContextText
    {
        get => _transferContextText;
        private set => SetProperty(ref _transferContextText, value);
    }

    public string TotalText
    {
        get => _totalText;
        private set => SetProperty(ref _totalText, value);
    }

    public bool IsPeriodAll => _period == "all";
    public bool IsPeriodToday => _period == "today";
    public bool IsPeriodD7 => _period == "d7";
    public bool IsPeriodD30 => _period == "d30";
    public bool IsPeriodMonth => _period == "month";
    public bool IsPeriodYear => _period == "year";
    public bool IsPeriodLastYear => _period == "lastyear";
    public bool IsPeriodCustom => _period == "custom";

    // Inclusive custom range, picked from a date dropdown. Either side may stay
    // unset — an open range (e.g. only "From" = everything from that day on).
    public DateTimeOffset? CustomFrom
    {
        // Changing either bound re-queries only while the custom period is active; otherwise the
        // value waits until that period is chosen.
        get => _customFrom;
        set
        {
            if (!SetProperty(ref _customFrom, value)) return;
            if (_period == "custom") _ = RefreshAsync();
        }
    }

    public DateTimeOffset? CustomTo
    {
        get => _customTo;
        set
        {
            if (!SetProperty(ref _customTo, value)) return;
            if (_period == "custom") _ = RefreshAsync();
        }
    }

    public bool IsMediaAll => _mediaTypeFilter == "all";
    public bool IsMediaPhoto => _mediaTypeFilter == "photo";
    public bool IsMediaVideo => _mediaTypeFilter == "video";
    public bool IsMediaDeleted => _mediaTypeFilter == "deleted";

    // Recently-removed browsing shows restore instead of the live actions
    // (copy/move/delete), which don't apply to a removed entry.
    public bool ShowLiveActions => !IsMediaDeleted;
    public bool ShowRestore => IsMediaDeleted;

    private bool _deleteFromDisk;
    public bool DeleteFromDisk
    {
        get => _deleteFromDisk;
        // The toggle starts from the saved RemoveFromDisk setting each time a confirmation opens,
        // and here it only changes the confirmation wording. ConfirmDeleteAsync reads it when the
        // user confirms.
        set { if (SetProperty(ref _deleteFromDisk, value)) UpdateConfirmText(); }
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => SetProperty(ref _isEmpty, value);
    }

    public bool IsLoadingMore
    {
        get => _isLoadingMore;
        private set => SetProperty(ref _isLoadingMore, value);
    }

    // True while the filter query is in flight — drives a spinner overlay so
    // a slow cold-cache load reads as "working", not "the app broke".
    private bool _isFiltering;
    public bool IsFiltering
    {
        get => _isFiltering;
        private set => SetProperty(ref _isFiltering, value);
    }

    public bool HasMore
    {
        get => _hasMore;
        private set => SetProperty(ref _hasMore, value);
    }

    // A background scan is still rebuilding a library index, so more results
    // may keep appearing.
    private bool _isScanning;
    public bool IsScanning
    {
        get => _isScanning;
        private set => SetProperty(ref _isScanning, value);
    }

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

    public string SelectionText
    {
        get => _selectionText;
        private set => SetProperty(ref _selectionText, value);
    }

    /// <summary>
    /// Both counts look only at the loaded batch in _flat and scan it on every read.
    /// </summary>
    public bool HasAnySelection => _flat.Any(p => p.IsSelected);
    public bool HasSingleSelection => _flat.Count(p => p.IsSelected) == 1;

    // Drop announcement: if the photo is already part of the selection, the whole
    // selection travels; otherwise it's just that photo.
    public IReadOnlyList<string> DragFilePaths(LibraryPhotoViewModel photo)
    {
        // An unselected photo is dragged alone, even when other photos are selected.
        if (!photo.IsSelected) return new List<string> { photo.FilePath };
        return _flat.Where(p => p.IsSelected).Select(p => p.FilePath).ToList();
    }

    public ICommand SelectPeriodCommand { get; }
    public ICommand SelectMediaTypeCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand ExitSelectionCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand OpenLibraryFolderCommand { get; }
    public ICommand RequestDeleteSelectionCommand { get; }

    // ── Viewer (in-page state) + confirm overlay ──

    public event Action<string>? RevealPhotoRequested;

    public ICommand ForceOpenViewerCommand { get; }
    public ICommand JumpToViewerPhotoCommand { get; }
    public ICommand ToggleSelectionCommand { get; }
    public ICommand ToggleInfoPanelCommand { get; }

    public bool ShowSelectionToolbar => SelectionMode && !ViewerVisible;

    public bool InfoPanelVisible
    {
        get => _infoPanelVisible;
        private set => SetProperty(ref _infoPanelVisible, value);
    }

    public bool ViewerVisible
    {
        get => _viewerVisible;
        private set
        {
            // Closing the viewer drops the full-size image and sends the filmstrip thumbnails
            // through the normal delayed release.
            if (SetProperty(ref _viewerVisible, value))
            {
                if (!value) ReleaseViewerBitmaps();
                OnPropertyChanged(nameof(GridToastVisible));
                OnPropertyChanged(nameof(MainContentVisible));
                OnPropertyChanged(nameof(ShowSelectionToolbar));
            }
        }
    }

    public LibraryPhotoViewModel? ViewerPhoto
    {
        get => _viewerPhoto;
        private set => SetProperty(ref _viewerPhoto, value);
    }

    /// <summary>
    /// Navigation limits refer to _viewerList, the snapshot taken when the viewer opened, not to
    /// the live grid. An empty list yields an empty position text.
    /// </summary>
    public bool ViewerHasPrev => _viewerIndex > 0;
    public bool ViewerHasNext => _viewerIndex < _viewerList.Count - 1;
    public string ViewerPosition => _viewerList.Count != 0 ? $"{_viewerIndex + 1} / {_viewerList.Count}" : "";
    public string ViewerSizeText => ViewerPhoto != null ? FormatSize(ViewerPhoto.Bytes) : "";

    public bool ConfirmVisible
    {
        get => _confirmVisible;
        private set
        {
            if (SetProperty(ref _confirmVisible, value)) OnPropertyChanged(nameof(MainContentVisible));
        }
    }

    public string ConfirmTitle
    {
        get => _confirmTitle;
        private set => SetProperty(ref _confirmTitle, value);
    }

    public string ConfirmBody
    {
        get => _confirmBody;
        private set => SetProperty(ref _confirmBody, value);
    }

    public bool MainContentVisible => !ViewerVisible && !ConfirmVisible;

    public bool ToastVisible
    {
        get => _toastVisible;
        private set
        {
            if (SetProperty(ref _toastVisible, value)) OnPropertyChanged(nameof(GridToastVisible));
        }
    }

    public bool GridToastVisible => ToastVisible && !ViewerVisible;

    public string ToastText
    {
        get => _toastText;
        private set => SetProperty(ref _toastText, value);
    }

    // ── Zoom & density ──

    private const double DefaultCellSize = 124;  // default browse tile width
    private const int MinGridDensity = 3;

    /// <summary>
    /// Columns per row. The starting value applies only until the first width measurement clamps it
    /// to the range allowed for that width.
    /// </summary>
    private int _gridDensity = 7;
    private double _tileSize = 116;
    private int? _defaultDensity;           // density that fills the screen — set on first measure
    private double _gridWidth;
    private double _filterSpacerHeight = 150;

    public double TileSize
    {
        get => _tileSize;
        private set
        {
            if (SetProperty(ref _tileSize, value)) OnPropertyChanged(nameof(TileCellSize));
        }
    }

    /// <summary>
    /// Each grid cell is 8 pixels wider than its tile, matching the 8 subtracted when TileSize is
    /// derived from the grid width.
    /// </summary>
    public double TileCellSize => TileSize + 8;
    public int GridDensity => _gridDensity;

    // Switch to the large thumbnails at low density or once tiles reach 320px.
    public bool UseLargeThumbs => _gridDensity < 5 || _tileSize >= 320;

    // Decode at about twice the on-screen tile size, clamped to 320–1600px.
    private int LargeThumbDecodeSize => Math.Clamp((int)(_tileSize * 2), 320, 1600);

    /// <summary>
    /// Called by the view with the measured grid width. The default density is computed only on the
    /// first real measurement and kept afterwards, so later resizes keep the zoom limits of the
    /// first width. Worked example: a width of 1000 gives floor(1000 / 124) = 8 default columns and
    /// a maximum of 10; at density 7 the tile is floor(1000 / 7) - 8 = 134 pixels.
    /// </summary>
    public void UpdateGridWidth(double width)
    {
        if (width <= 0 || Math.Abs(width - _gridWidth) < 0.5) return;
        _gridWidth = width;
        // Default density: as many DefaultCellSize columns as fit. Zooming may go
        // at most two columns denser than that.
        _defaultDensity ??= Math.Max(MinGridDensity, (int)Math.Floor(width / DefaultCellSize));
        _gridDensity = Math.Clamp(_gridDensity, MinGridDensity, _defaultDensity.Value + 2);
        var wasLarge = UseLargeThumbs;
        // Tiles never go below 48 pixels. When a change crosses the large-thumbnail threshold
        // (density under 5, or tiles of 320 pixels or more), visible tiles reload in the new size
        // class. The decode size is twice the tile width clamped to 320..1600, so a 134 pixel tile
        // still decodes at 320.
        TileSize = Math.Max(48, Math.Floor(width / _gridDensity) - 8);
        if (wasLarge != UseLargeThumbs)
        {
            OnPropertyChanged(nameof(UseLargeThumbs));
            ReloadTileImages();
        }
        RebuildRows();
        // Row height depends on the available grid width, so canvas height cached
        // by timeline positions must be discarded when this changes.
        RowLayoutInvalidated?.Invoke();
    }

    // Shrinking merges neighbours' photos into one day; growing splits days apart.
    // A day that's still oversized after a grow is simply scrolled (rows are virtualized).
    public void ZoomGrid(int delta)
    {
        // Does nothing until the first width measurement has set a default density. A positive
        // delta adds columns and shrinks tiles; the result is clamped to at least 3 and at most
        // two columns above the default, and an unchanged density returns early without
        // rebuilding.
        if (_defaultDensity is not { } standard || _gridWidth <= 0) return;
        var density = Math.Clamp(_gridDensity + delta, MinGridDensity, standard + 2);
        if (density == _gridDensity) return;
        var wasLarge = UseLargeThumbs;
        _gridDensity = density;
        OnPropertyChanged(nameof(GridDensity));
        TileSize = Math.Max(48, Math.Floor(_gridWidth / _gridDensity) - 8);
        if (wasLarge != UseLargeThumbs)
        {
            OnPropertyChanged(nameof(UseLargeThumbs));
            ReloadTileImages();
        }
        RebuildRows();
        RowLayoutInvalidated?.Invoke();
    }

    private void ReloadTileImages()
    {
        // The thumbnail size class changed: reload the tiles currently on screen;
        // the others load again when they scroll back into view.
        foreach (var photo in _activeGridPhotos)
        {
            // Starts one load per active tile without awaiting any of them.
            photo.LoadThumbnailAsync(UseLargeThumbs, LargeThumbDecodeSize);
        }
    }

    public ICommand CloseViewerCommand { get; }
    public ICommand ViewerPrevCommand { get; }
    public ICommand ViewerNextCommand { get; }
    public ICommand ViewerDeleteCommand { get; }
    public ICommand ConfirmDeleteCommand { get; }
    public ICommand CancelDeleteCommand { get; }
    public ICommand RestoreSelectionCommand { get; }
    public ICommand ViewerShareCommand { get; }
    public ICommand OpenContainingFolderCommand { get; }
    public ICommand ViewerOpenCommand { get; }
    public ICommand ViewerPlayVideoCommand { get; }
    public ICommand CopyImageToClipboardCommand { get; }
    public ICommand ManageLibrariesCommand { get; }

    public ICommand OpenCopyPickerCommand { get; }
    public ICommand OpenMovePickerCommand { get; }
    public ICommand ViewerCopyToCommand { get; }
    public ICommand ViewerMoveToCommand { get; }
    public ICommand OpenInLibraryCommand { get; }
    public ICommand PickTransferLibraryCommand { get; }
    public ICommand CreateNewLibraryCommand { get; }
    public ICommand CancelTransferCommand { get; }
    public ICommand ViewerSlideshowCommand { get; }
    public ICommand ToggleSortCommand { get; }
    public ICommand JumpToStartCommand { get; }
    public ICommand JumpToEndCommand { get; }
    public ICommand LoadMoreCommand { get; }
    /// <summary>
    /// Construction order matters. Rows and LibraryPicker must exist before
    /// BuildLibraryFilterOptions, which rebuilds the picker, and the label map that method fills is
    /// what RestorePhotosLibraryFilter and SelectedFilterLibrary rely on. The index prewarm and the
    /// initial refresh are started without being awaited.
    /// </summary>
    public LibraryViewModel(
        INavigationService navigationService,
        ILibraryService libraryService,
        ILibraryContentService libraryContentService,
        ILibraryTransferService libraryTransferService,
        IDialogService dialogService,
        IRecycleBinService recycleBinService,
        IClipboardService clipboardService,
        LibraryScanStatusViewModel scanStatus,
        DeleteProgressViewModel deleteProgress,
        IDirectoryConfigService configService,
        IRecentSyncService recentSyncService,
        SlideshowViewModel? slideshow = null)
    {
        _slideshow = slideshow;
        _navigationService = navigationService;
        _libraryService = libraryService;
        _libraryContentService = libraryContentService;
        _libraryTransferService = libraryTransferService;
        _dialogService = dialogService;
        _recycleBinService = recycleBinService;
        _clipboardService = clipboardService;
        _scanStatus = scanStatus;
        _deleteProgress = deleteProgress;
        _configService = configService;
        _recentSyncService = recentSyncService;
        var app = _configService.GetApplicationSettings();
        // The saved sort direction applies from the first query on; missing settings mean newest
        // first.
        _sortOldestFirst = app?.UiPhotosSortOldestFirst ?? false;
        Rows = new LibraryRowsCollection(() => _rowCount, CreateRow);
        // Picking a library in the picker goes through the LibraryFilter setter, so it persists
        // the choice and re-queries. A null pick selects the all-libraries label.
        LibraryPicker = new LibraryFilterPickerViewModel(_libraryService, lib =>
            LibraryFilter = lib == null
                ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibFilterAll
                : FilterLabel(lib));

        SelectPeriodCommand = new RelayCommand<string>(id => { if (!string.IsNullOrEmpty(id)) SetPeriod(id); });
        SelectMediaTypeCommand = new RelayCommand<string>(id => { if (!string.IsNullOrEmpty(id)) SelectMediaType(id); });
        ShowAllCommand = new RelayCommand(() => SetPeriod("all"));
        ExitSelectionCommand = new RelayCommand(ExitSelection);
        SelectAllCommand = new RelayCommand(ToggleSelectAll);
        // Opens the selected filter library's folder through the shell, or the default library's
        // folder when the all-libraries label is active. Nothing happens when the folder doesn't
        // exist.
        OpenLibraryFolderCommand = new RelayCommand(() =>
        {
            if (string.IsNullOrWhiteSpace(LibraryFolderPath) || !Directory.Exists(LibraryFolderPath)) return;
            ShellCommands.Start(new ProcessStartInfo
            {
                FileName = LibraryFolderPath,
                UseShellExecute = true
            });
        });
        // Deletion is requested by id; RequestDelete maps the ids back onto loaded photos.
        RequestDeleteSelectionCommand = new RelayCommand(() =>
            RequestDelete(_flat.Where(p => p.IsSelected).Select(p => p.Id).ToList()));
        // Opens the viewer even while selection mode is active, where a plain click would toggle
        // the tile instead.
        ForceOpenViewerCommand = new RelayCommand<PhotoTileViewModel?>(tile => OpenViewer(tile, force: true));
        JumpToViewerPhotoCommand = new RelayCommand<LibraryPhotoViewModel?>(JumpTo);
        ToggleSelectionCommand = new RelayCommand<LibraryPhotoViewModel?>(ToggleSelection);
        ToggleInfoPanelCommand = new RelayCommand(() => InfoPanelVisible = !InfoPanelVisible);
        CloseViewerCommand = new RelayCommand(CloseViewer);
        // Their CanExecute states are refreshed by NotifyViewerNav after each viewer move.
        ViewerPrevCommand = new RelayCommand(() => Step(-1), () => ViewerHasPrev);
        ViewerNextCommand = new RelayCommand(() => Step(1), () => ViewerHasNext);
        ViewerDeleteCommand = new RelayCommand(() =>
        {
            if (ViewerPhoto != null) RequestDelete(new List<string> { ViewerPhoto.Id });
        });
        ConfirmDeleteCommand = new AsyncRelayCommand(ConfirmDeleteAsync);
        CancelDeleteCommand = new RelayCommand(() => ConfirmVisible = false);
        RestoreSelectionCommand = new RelayCommand(RestoreSelected);
        ViewerShareCommand = new RelayCommand(() =>
        {
            if (ViewerPhoto != null) MacShareSheet.ShareFile(ViewerPhoto.FilePath);
        });
        OpenContainingFolderCommand = new RelayCommand(() =>
        {
            if (ViewerPhoto != null) ShellCommands.OpenContainingFolder(ViewerPhoto.FilePath);
        });
        ViewerOpenCommand = new RelayCommand(() =>
        {
            if (ViewerPhoto != null) OpenWithDefaultApp(ViewerPhoto.FilePath);
        });
        ViewerPlayVideoCommand = new RelayCommand(() =>
        {
            if (ViewerPhoto != null) OpenWithDefaultApp(ViewerPhoto.FilePath);
        });
        ViewerSlideshowCommand = new RelayCommand(StartSlideshow);
        ToggleSortCommand = new RelayCommand(ToggleSort);
        // Start scrolls to row 0. End either scrolls to the last loaded row or loads the next
        // batch, as decided in JumpToEndOrLoadMore.
        JumpToStartCommand = new RelayCommand(() => RequestJumpToRow(0));
        JumpToEndCommand = new RelayCommand(JumpToEndOrLoadMore);
        LoadMoreCommand = new RelayCommand(LoadMore);
        CopyImageToClipboardCommand = new AsyncRelayCommand(CopyViewerImageToClipboardAsync);
        ManageLibrariesCommand = new RelayCommand(() => _navigationService.NavigateTo("DirectoryStats"));

        // Reveals only the first selected photo, in its own library, and resets the period and
        // media filters on the way.
        OpenInLibraryCommand = new RelayCommand(() =>
        {
            var selected = _flat.Where(p => p.IsSelected).FirstOrDefault();
            if (selected != null)
                _ = RevealPhotoAsync(selected.FilePath, selected.LibraryPath);
        });
        OpenCopyPickerCommand = new RelayCommand(() => OpenTransferPicker(move: false));
        OpenMovePickerCommand = new RelayCommand(() => OpenTransferPicker(move: true));
        ViewerCopyToCommand = new RelayCommand(() => OpenViewerTransferPicker(move: false));
        ViewerMoveToCommand = new RelayCommand(() => OpenViewerTransferPicker(move: true));
        // A null option reaches TransferSelectedAsync, which returns without doing anything; the
        // pending photos stay captured.
        PickTransferLibraryCommand = new RelayCommand<LibraryTransferOption?>(option =>
        {
            var isMove = TransferPickerIsMove;
            TransferPickerVisible = false;
            _ = TransferSelectedAsync(option?.Library, move: isMove);
        });
        CreateNewLibraryCommand = new AsyncRelayCommand(CreateNewLibraryAndTransferAsync);
        CancelTransferCommand = new RelayCommand(() => TransferPickerVisible = false);

        BuildLibraryFilterOptions();
        RestorePhotosLibraryFilter(app);
        BuildTransferTargets();
        // Any library change rebuilds the filter options and transfer targets on the UI thread and
        // re-queries, which also starts a new generation.
        _libraryService.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            BuildLibraryFilterOptions();
            BuildTransferTargets();
            _ = RefreshAsync();
        });

        // Prewarm the selected library's index so the first Refresh is a memory hit.
        var photosFilterLib = SelectedFilterLibrary;
        if (photosFilterLib != null)
            _libraryContentService.PrewarmIndexAsync(photosFilterLib.DirectoryPath);
        _ = RefreshAsync();
    }

    /// <summary>
    /// Maps a 0..1 scroll fraction linearly onto row indexes. With 101 rows, 0.5 gives row 50, and
    /// NaN gives row 0.
    /// </summary>
    public int RowIndexForFraction(double fraction)
    {
        if (_rowCount == 0) return 0;
        fraction = double.IsNaN(fraction) ? 0 : Math.Clamp(fraction, 0, 1);
        return Math.Clamp((int)Math.Round(fraction * (_rowCount - 1)), 0, _rowCount - 1);
    }

    /// <summary>
    /// Binary-searches for the group holding the entry, then steps past its header row by whole
    /// photo rows. With density 7 and a group at row 5 holding entries 20..49, entry 36 is 16 into
    /// the group, so it lands on row 5 + 1 + 16 / 7 = 8. Entries past every group map to the last
    /// row.
    /// </summary>
    public int RowIndexForEntryIndex(int entryIndex)
    {
        // Binary search instead of linear scan — _rowGroups can be long for big
        // photo sets and this runs on every selection step.
        if (_rowGroups.Count == 0 || _rowCount == 0) return 0;
        int lo = 0, hi = _rowGroups.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            var g = _rowGroups[mid];
            if (entryIndex < g.StartEntryIndex) hi = mid - 1;
            else if (entryIndex >= g.StartEntryIndex + g.EntryCount) lo = mid + 1;
            else
            {
                var offset = Math.Max(0, entryIndex - g.StartEntryIndex);
                return Math.Min(g.StartRow + 1 + offset / Math.Max(1, _gridDensity), _rowCount - 1);
            }
        }
        return _rowCount - 1;
    }

    /// <summary>
    /// Inverse of RowIndexForEntryIndex. A group header row maps to the group's first entry, and a
    /// photo row to its own first entry, clamped to the group's last entry. Rows outside any group,
    /// such as the page header or the load-more row, map to entry 0.
    /// </summary>
    private int EntryIndexForRow(int rowIndex)
    {
        var group = GroupForRow(rowIndex);
        if (group == null) return 0;
        if (rowIndex == group.StartRow) return group.StartEntryIndex;

        var photoRowOffset = Math.Max(0, rowIndex - group.StartRow - 1);
        return Math.Min(group.StartEntryIndex + photoRowOffset * Math.Max(1, _gridDensity), group.StartEntryIndex + group.EntryCount - 1);
    }

    // Binary search — _rowGroups can be thousands of entries on large photo sets
    // and this is hit on every scrollbar wheel tick.
    private LibraryRowGroupInfo? GroupForRow(int rowIndex)
    {
        // A group covers its header row through EndRow. Row 0 and the load-more row fall in no
        // group and return null.
        int lo = 0, hi = _rowGroups.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            var g = _rowGroups[mid];
            if (rowIndex < g.StartRow) hi = mid - 1;
            else if (rowIndex > g.EndRow) lo = mid + 1;
            else return g;
        }
        return null;
    }

    private void RequestJumpToRow(int rowIndex)
    {
        if (_rowCount == 0) return;
        JumpToRowRequested?.Invoke(Math.Clamp(rowIndex, 0, _rowCount - 1));
    }

    /// <summary>
    /// Builds one virtual row on demand. Row 0 is always the page header, and while more batches
    /// exist the last row is the load-more row; any other row must fall in a group or the method
    /// throws. A group's first row becomes its header, and each later row takes up to density
    /// photos from _flat: with density 7 and a 20-entry group, the third photo row starts 14
    /// entries in and holds the remaining 6.
    /// </summary>
    private LibraryGridRowViewModel CreateRow(int rowIndex)
    {
        if (rowIndex == 0) return new LibraryHeaderRowViewModel(rowIndex, FilterSpacerHeight);
        if (HasMore && rowIndex == _rowCount - 1)
            return new LibraryLoadMoreRowViewModel(rowIndex, new RelayCommand(LoadMore));

        var group = GroupForRow(rowIndex) ?? throw new ArgumentOutOfRangeException(nameof(rowIndex));
        if (rowIndex == group.StartRow)
        {
            var startEntryIndex = group.StartEntryIndex;
            var entryCount = group.EntryCount;
            // The header's command captures this group's entry range at creation time; RebuildRows
            // resets the rows whenever that range could change.
            return new LibraryGroupHeaderRowViewModel(rowIndex, group.Label, group.CountText, new RelayCommand(() => ToggleGroupRange(startEntryIndex, entryCount)));
        }

        var density = Math.Max(1, _gridDensity);
        var photoRowOffset = rowIndex - group.StartRow - 1;
        var photoStart = group.StartEntryIndex + photoRowOffset * density;
        var photoCount = Math.Min(density, group.StartEntryIndex + group.EntryCount - photoStart);
        var photos = _flat.GetRange(photoStart, photoCount);
        return new LibraryPhotoRowViewModel(rowIndex, photos, TileSize, TileCellSize, PhotoCaption, tile => OpenViewer(tile), ToggleTile, ActivateGridPhoto, DeactivateGridPhoto);
    }

    /// <summary>
    /// End first scrolls to the last loaded row. If more batches exist and the view is already at
    /// that row, it loads the next batch instead, so repeated presses walk through the results one
    /// batch at a time.
    /// </summary>
    private void JumpToEndOrLoadMore()
    {
        if (_flat.Count == 0)
        {
            RequestJumpToRow(0);
            return;
        }

        var endRow = RowIndexForEntryIndex(_flat.Count - 1);
        if (HasMore && IsAtLoadedBatchEnd(endRow))
        {
            LoadMore();
            return;
        }

        RequestJumpToRow(endRow);
    }

    private bool IsAtLoadedBatchEnd(int endRow)
    {
        if (_rowCount <= 1) return true;
        // Being within 2% of the end counts as being there. With 201 rows and the last entry on
        // row 200, endFraction is 1, so a scroll fraction of 0.98 or more loads more; a grid whose
        // end row sits in the first 2% is always treated as at the end.
        var endFraction = (double)endRow / (_rowCount - 1);

        // `End` can arrive while the canvas is still adjusting to the latest jump,
        // so one already-loaded batch is enough to continue after this pass.
        return endFraction <= 0.02 || JumpScrollFraction >= endFraction - 0.02;
    }

    private void LoadMore()
    {
        if (!HasMore) return;
        // Materializes one more batch, reusing cached view-models, and rebuilds rows; RebuildRows
        // also recomputes HasMore.
        _loadedEntryCount = Math.Min(_loadedEntryCount + PhotoBatchSize, _allFiltered.Count);
        SyncPhotosToAllFiltered();
        RebuildRows();
    }

    private void ActivateGridPhoto(LibraryPhotoViewModel photo)
    {
        // A photo that returns within the grace period cancels its pending release and keeps its
        // bitmap. A thumbnail is loaded only when none is present, so a bitmap of the other size
        // class stays until ReloadTileImages replaces it.
        if (_pendingThumbnailReleases.Remove(photo, out var releaseCts))
        {
            releaseCts.Cancel();
            releaseCts.Dispose();
        }

        _activeGridPhotos.Add(photo);
        if (photo.Image == null)
        {
            photo.LoadThumbnailAsync(UseLargeThumbs, LargeThumbDecodeSize);
        }
    }

    private void DeactivateGridPhoto(LibraryPhotoViewModel photo)
    {
        _activeGridPhotos.Remove(photo);
        ReleaseThumbnailWhenInactive(photo);
    }

    private void ReleaseThumbnailWhenInactive(LibraryPhotoViewModel photo)
    {
        // Repeated deactivations don't restart the timer; the first pending release stands until
        // it runs or is cancelled.
        if (_pendingThumbnailReleases.ContainsKey(photo)) return;

        var releaseCts = new CancellationTokenSource();
        _pendingThumbnailReleases[photo] = releaseCts;
        _ = ReleaseThumbnailAfterGraceAsync(photo, releaseCts.Token);
    }

    private async Task ReleaseThumbnailAfterGraceAsync(LibraryPhotoViewModel photo, CancellationToken cancellationToken)
    {
        try
        {
            // Waits 450 ms, then releases the thumbnail only if the photo hasn't become active in
            // the grid again. Cancellation ends the delay with TaskCanceledException, which is
            // swallowed.
            await Task.Delay(450, cancellationToken);
            if (cancellationToken.IsCancellationRequested || _activeGridPhotos.Contains(photo)) return;

            // The row is still inactive after scroll/layout settled, so drop
            // its thumbnail.
            photo.ReleaseThumbnail();
        }
        catch (TaskCanceledException)
        {
            return;
        }
        finally
        {
            // Removes and disposes the entry only if it still belongs to this call's token. An
            // activation may already have removed and disposed it, and a newer release may have
            // taken its place.
            if (_pendingThumbnailReleases.TryGetValue(photo, out var current) && current.Token == cancellationToken)
            {
                _pendingThumbnailReleases.Remove(photo);
                current.Dispose();
            }
        }
    }

    internal void ActivateFilmstripPhoto(LibraryPhotoViewModel photo)
    {
        if (_pendingThumbnailReleases.Remove(photo, out var releaseCts))
        {
            releaseCts.Cancel();
            releaseCts.Dispose();
        }

        _activeFilmstripPhotos.Add(photo);
        if (photo.Image == null)
        {
            // Filmstrip thumbnails always load in the small size class, decoded at 320 pixels,
            // regardless of the grid zoom.
            photo.LoadThumbnailAsync(false, 320);
        }
    }

    internal void DeactivateFilmstripPhoto(LibraryPhotoViewModel photo)
    {
        _activeFilmstripPhotos.Remove(photo);
        // A photo still shown in the grid keeps its bitmap; otherwise it goes through the same
        // delayed release as grid tiles.
        if (!_activeGridPhotos.Contains(photo)) ReleaseThumbnailWhenInactive(photo);
    }

    private void CloseViewer() => ViewerVisible = false;

    private void ReleaseViewerBitmaps()
    {
        ViewerPhoto?.ReleaseFullImage();
        // Iterates over a copy because DeactivateFilmstripPhoto removes each photo from the set.
        foreach (var photo in _activeFilmstripPhotos.ToList()) DeactivateFilmstripPhoto(photo);
    }

    /// <summary>
    /// Regroups _flat into consecutive runs that share a day or month key, which relies on _flat
    /// being sorted by capture time so each day or month is contiguous. With density 7 and runs of
    /// 10 and 3 photos, the first group takes rows 1 to 3 (header plus two photo rows) and the
    /// second rows 4 and 5; with more batches pending, the load-more row makes seven rows in all.
    /// </summary>
    private void RebuildRows()
    {
        _rowGroups.Clear();
        int rowIndex = 1;   // header occupies row 0
        int loaded = 0;
        var density = Math.Max(1, _gridDensity);
        while (loaded < _flat.Count)
        {
            var first = _flat[loaded];
            // Day keys compare the calendar date and month keys the year and month, so every group
            // holds exactly one day or one month.
            var groupKey = _groupByDay
                ? first.Taken.Date.ToString("yyyy-MM-dd")
                : $"{first.Taken.Year}-{first.Taken.Month}";
            var groupEnd = loaded;
            while (groupEnd < _flat.Count)
            {
                var photo = _flat[groupEnd];
                var nextKey = _groupByDay
                    ? photo.Taken.Date.ToString("yyyy-MM-dd")
                    : $"{photo.Taken.Year}-{photo.Taken.Month}";
                if (nextKey != groupKey) break;
                groupEnd++;
            }

            var count = groupEnd - loaded;
            var photoRows = (int)Math.Ceiling(count / (double)density);
            _rowGroups.Add(new LibraryRowGroupInfo
            {
                StartRow = rowIndex,
                StartEntryIndex = loaded,
                EntryCount = count,
                PhotoRowCount = photoRows,
                // Day mode shows the day label; month mode shows month and year.
                Label = _groupByDay ? DayLabel(first.Taken) : Capitalize(first.Taken.ToString("MMMM yyyy", Culture)),
                CountText = BuildCountText(count)
            });

            rowIndex += 1 + photoRows;
            loaded = groupEnd;
        }

        // HasMore must be set before _rowCount, which adds the load-more row only while unloaded
        // results remain. Rows.Reset then drops every realized row.
        HasMore = _allFiltered.Count > _flat.Count;
        _rowCount = loaded == 0 ? 0 : rowIndex + (HasMore ? 1 : 0);
        Rows.Reset();
        RebuildJumpScale();
        UpdateTotalsAndEmpty();
    }

    /// <summary>
    /// Places year marks on the timeline scale: the first and last year, plus up to four years
    /// between them spread evenly. Each mark is positioned at the month of its year that scrolling
    /// reaches first, and the marks are then ordered by fraction for the view.
    /// </summary>
    private void RebuildJumpScale()
    {
        JumpMarks.Clear();
        var rawMonths = TimelineMonthsForScale();
        if (rawMonths.Count == 0 || _rowCount == 0)
        {
            CurrentJumpMonthLabel = "";
            JumpTimelineFraction = 0;
            JumpScaleVersion++;
            return;
        }

        var months = SortOldestFirst
            ? rawMonths.OrderBy(month => MonthOrdinal(month.Year, month.Month)).ToList()
            : rawMonths.OrderByDescending(month => MonthOrdinal(month.Year, month.Month)).ToList();
        // months is in display order, so first is the month at the top of the grid and last the
        // one at the bottom, in either sort direction.
        var first = months[0];
        var last = months[^1];
        var markMonths = new List<(int Year, (int Year, int Month) Month)>
        {
            (first.Year, RepresentativeMonth(rawMonths, first.Year, SortOldestFirst))
        };
        if (last.Year != first.Year) markMonths.Add((last.Year, RepresentativeMonth(rawMonths, last.Year, SortOldestFirst)));

        var endpointYears = new HashSet<int> { first.Year, last.Year };
        var internalYears = months.Select(month => month.Year)
            .Distinct()
            .Where(year => !endpointYears.Contains(year))
            .ToList();
        // With at most four years between the ends, every one of them gets a mark; otherwise the
        // picks are spread by rounding. For ten inner years, round(i * 9 / 3) picks indexes 0, 3,
        // 6 and 9.
        var desiredInternal = Math.Min(4, internalYears.Count);
        var selectedInternalYears = new HashSet<int>();
        if (desiredInternal == internalYears.Count)
        {
            selectedInternalYears.UnionWith(internalYears);
        }
        else
        {
            for (var i = 0; i < desiredInternal; i++)
            {
                var sourceIndex = desiredInternal == 1
                    ? 0
                    : (int)Math.Round(i * (internalYears.Count - 1) / (double)(desiredInternal - 1));
                selectedInternalYears.Add(internalYears[sourceIndex]);
            }
        }

        foreach (var year in selectedInternalYears)
        {
            markMonths.Add((year, RepresentativeMonth(rawMonths, year, SortOldestFirst)));
        }

        var seenYears = new HashSet<int>();
        foreach (var mark in markMonths)
        {
            // A year marked twice, for example when the first and last months fall in the same
            // year, gets only one mark.
            if (!seenYears.Add(mark.Year)) continue;

            // Endpoint marks sit exactly at 0 and 1 when their representative month is the first
            // or last month; all other marks are placed by month position.
            var fraction = mark.Month == first
                ? 0
                : mark.Month == last
                    ? 1
                    : TimelineFractionForMonth(mark.Month.Year, mark.Month.Month);
            JumpMarks.Add(new LibraryJumpMarkViewModel(mark.Year, fraction));
        }

        // Rebuilds the collection in fraction order so the view can walk the marks from top to
        // bottom.
        var sortedMarks = JumpMarks.OrderBy(mark => mark.Fraction).ToList();
        JumpMarks.Clear();
        foreach (var mark in sortedMarks) JumpMarks.Add(mark);

        JumpScaleVersion++;
        UpdateCurrentJumpMonth(_jumpScrollFraction);
    }

    /// <summary>
    /// Picks the month of the given year that scrolling reaches first: the earliest when
    /// oldest-first, the latest otherwise. A year with no months falls back to January.
    /// </summary>
    private static (int Year, int Month) RepresentativeMonth(IReadOnlyList<(int Year, int Month)> months, int year, bool oldestFirst)
    {
        var range = months.Where(item => item.Year == year).Select(item => item.Month).ToList();
        var month = range.Count == 0 ? 1 : (oldestFirst ? range.Min() : range.Max());
        return (year, month);
    }

    private List<(int Year, int Month)> TimelineMonthsForScale()
    {
        // Returns the shared list itself, not a copy. The fallback over _allFiltered is recomputed
        // on every call for as long as the index supplies no months.
        if (_timelineMonths.Count > 0) return _timelineMonths;
        return _allFiltered
            .Select(item => item.Entry.TakenDateUtc.ToLocalTime())
            .Select(date => (date.Year, date.Month))
            .Distinct()
            .OrderBy(month => month.Year)
            .ThenBy(month => month.Month)
            .ToList();
    }

    private List<(int Year, int Month)> LoadTimelineMonths(IReadOnlyList<LibraryEntry> libraries)
    {
        // A null month list from the service counts as empty, and the same month from several
        // libraries collapses into one.
        return libraries
            .SelectMany(library => _libraryContentService.GetIndexedMonths(library.DirectoryPath) ?? Array.Empty<(int Year, int Month)>())
            .Distinct()
            .OrderBy(month => month.Year)
            .ThenBy(month => month.Month)
            .ToList();
    }

    private static int MonthOrdinal(int year, int month)
    {
        // Counts months continuously across years, so neighbouring months differ by 1: December
        // 2023 is 24288 and January 2024 is 24289.
        return year * 12 + month;
    }

    private double TimelineFractionForMonth(int year, int month)
    {
        // Positions a month linearly between the first and last timeline months and flips the
        // result when newest-first. From January 2020 to January 2022, March 2020 gives 2 / 24 ≈
        // 0.083 oldest-first, or 0.917 newest-first. A single-month span returns 0.
        var months = TimelineMonthsForScale();
        if (months.Count == 0) return 0;

        var first = months[0];
        var last = months[^1];
        var firstOrdinal = MonthOrdinal(first.Year, first.Month);
        var lastOrdinal = MonthOrdinal(last.Year, last.Month);
        if (lastOrdinal <= firstOrdinal) return 0;
        var fraction = Math.Clamp((MonthOrdinal(year, month) - firstOrdinal) / (double)(lastOrdinal - firstOrdinal), 0, 1);
        return SortOldestFirst ? fraction : 1 - fraction;
    }

    private double TimelineFractionForDate(DateTime date)
    {
        return TimelineFractionForMonth(date.Year, date.Month);
    }

    /// <summary>
    /// Maps a click on the timeline scale to a scroll fraction of the loaded rows. The fraction
    /// becomes a target month ordinal, mirrored when newest-first; with newest-first and 0.25, the
    /// target lies three quarters of the way from the oldest to the newest month. Targets before or
    /// after the loaded batch snap to its first or last entry, and anything else matches the loaded
    /// entry whose month is closest.
    /// </summary>
    public double RowFractionForTimelineFraction(double fraction)
    {
        fraction = double.IsNaN(fraction) ? 0 : Math.Clamp(fraction, 0, 1);
        if (_flat.Count == 0 || _rowCount <= 1) return 0;

        var months = TimelineMonthsForScale();
        if (months.Count == 0) return fraction;

        var firstOrdinal = MonthOrdinal(months[0].Year, months[0].Month);
        var lastOrdinal = MonthOrdinal(months[^1].Year, months[^1].Month);
        var monthScale = SortOldestFirst ? fraction : 1 - fraction;
        var targetOrdinal = firstOrdinal + monthScale * Math.Max(0, lastOrdinal - firstOrdinal);
        var firstLoadedOrdinal = MonthOrdinal(_flat[0].Taken.Year, _flat[0].Taken.Month);
        var lastLoadedOrdinal = MonthOrdinal(_flat[^1].Taken.Year, _flat[^1].Taken.Month);

        // The timeline scale is built from the complete library, but the grid can
        // intentionally be only the first loaded batch. If the requested month is
        // outside that batch, stay on the nearest valid row instead of extrapolating
        // into unloaded/unmaterialized rows.
        var isBeyondLoadedStart = SortOldestFirst
            ? targetOrdinal < firstLoadedOrdinal
            : targetOrdinal > firstLoadedOrdinal;
        var isBeyondLoadedEnd = SortOldestFirst
            ? targetOrdinal > lastLoadedOrdinal
            : targetOrdinal < lastLoadedOrdinal;

        int entryIndex;
        if (isBeyondLoadedStart)
        {
            entryIndex = 0;
        }
        else if (isBeyondLoadedEnd)
        {
            entryIndex = _flat.Count - 1;
        }
        else
        {
            entryIndex = 0;
            var bestDistance = double.MaxValue;
            // Linear scan over the loaded batch. Only a strictly smaller distance replaces the
            // best match, so on a tie the earliest entry in display order wins.
            for (var i = 0; i < _flat.Count; i++)
            {
                var distance = Math.Abs(MonthOrdinal(_flat[i].Taken.Year, _flat[i].Taken.Month) - targetOrdinal);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                entryIndex = i;
            }
        }

        return RowIndexForEntryIndex(entryIndex) / (double)(_rowCount - 1);
    }

    /// <summary>
    /// The marker follows the first entry of the row at the scroll position. The label is that
    /// entry's abbreviated month name in the active culture, and the marker sits at that month's
    /// timeline fraction.
    /// </summary>
    private void UpdateCurrentJumpMonth(double fraction)
    {
        if (_flat.Count == 0 || _rowCount == 0)
        {
            CurrentJumpMonthLabel = "";
            JumpTimelineFraction = 0;
            return;
        }

        var rowIndex = RowIndexForFraction(fraction);
        var entryIndex = EntryIndexForRow(rowIndex);
        var entry = _flat[Math.Clamp(entryIndex, 0, _flat.Count - 1)];
        CurrentJumpMonthLabel = entry.Taken.ToString("MMM", Culture);
        JumpTimelineFraction = TimelineFractionForDate(entry.Taken);
    }

    private void ToggleGroupRange(int startEntryIndex, int count)
    {
        // A header click selects the whole group unless every photo in it is already selected, in
        // which case it clears them. The range is clamped to the loaded batch, and selection mode
        // is switched on either way.
        if (count <= 0 || startEntryIndex < 0 || startEntryIndex >= _flat.Count) return;

        SelectionMode = true;
        var end = Math.Min(startEntryIndex + count, _flat.Count);
        var allSelected = true;
        for (var i = startEntryIndex; i < end; i++) allSelected &= _flat[i].IsSelected;
        for (var i = startEntryIndex; i < end; i++) _flat[i].IsSelected = !allSelected;
        NotifySelectionChanged();
    }

    // ── Period filter ──

    private void SetPeriod(string id)
    {
        // Any id is accepted; an id RangeFor doesn't know resolves to everything up to today, like
        // "all". All flags are raised because any of them may have flipped, and then a new query
        // starts.
        _period = id;
        OnPropertyChanged(nameof(IsPeriodAll));
        OnPropertyChanged(nameof(IsPeriodToday));
        OnPropertyChanged(nameof(IsPeriodD7));
        OnPropertyChanged(nameof(IsPeriodD30));
        OnPropertyChanged(nameof(IsPeriodMonth));
        OnPropertyChanged(nameof(IsPeriodYear));
        OnPropertyChanged(nameof(IsPeriodLastYear));
        OnPropertyChanged(nameof(IsPeriodCustom));
        _ = RefreshAsync();
    }

    public void SelectMediaType(string id)
    {
        // Unknown media ids fall back to "all".
        SetMediaType(id is "photo" or "video" or "deleted" ? id : "all");
    }

    private void SetMediaType(string id)
    {
        _mediaTypeFilter = id;
        OnPropertyChanged(nameof(IsMediaAll));
        OnPropertyChanged(nameof(IsMediaPhoto));
        OnPropertyChanged(nameof(IsMediaVideo));
        OnPropertyChanged(nameof(IsMediaDeleted));
        OnPropertyChanged(nameof(ShowLiveActions));
        OnPropertyChanged(nameof(ShowRestore));
        _ = RefreshAsync();
    }

    // Does a raw index entry pass the current media filter? Recently-removed
    // entries come from the dedicated deleted-entries query instead, so nothing
    // here matches "deleted".
    private bool MatchesMediaType(bool isVideo) => _mediaTypeFilter switch
    {
        "photo" => !isVideo,
        "video" => isVideo,
        "deleted" => false,
        _ => true
    };

    // ── Viewer cross-linking ──

    // Show this exact in-library photo: reset the period/media filters to All,
    // pick its library, select the photo and scroll to it.
    public async Task RevealPhotoAsync(string filePath, string libraryPath)
    {
        // The viewer closes first, and the filters are reset without triggering their own
        // refreshes. The library label is written through SetProperty on the field, which skips
        // the LibraryFilter setter's persist and refresh, and the period and media fields are set
        // directly. A single refresh then runs with all of them.
        ViewerVisible = false;
        BuildLibraryFilterOptions();
        var match = !string.IsNullOrWhiteSpace(libraryPath)
            ? _libraryService.FindByPath(libraryPath) is { } library ? FilterLabel(library) : null
            : null;
        var targetFilter = match != null && LibraryFilterOptions.Contains(match)
            ? match
            : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibFilterAll;
        SetProperty(ref _libraryFilter, targetFilter, nameof(LibraryFilter));
        OnPropertyChanged(nameof(HasLibraryFolder));
        LibraryPicker.SelectedEntry = SelectedFilterLibrary;

        if (_period != "all")
        {
            _period = "all";
            OnPropertyChanged(nameof(IsPeriodAll)); OnPropertyChanged(nameof(IsPeriodToday)); OnPropertyChanged(nameof(IsPeriodD7));
            OnPropertyChanged(nameof(IsPeriodD30)); OnPropertyChanged(nameof(IsPeriodMonth)); OnPropertyChanged(nameof(IsPeriodYear));
            OnPropertyChanged(nameof(IsPeriodLastYear)); OnPropertyChanged(nameof(IsPeriodCustom));
        }
        if (_mediaTypeFilter != "all")
        {
            _mediaTypeFilter = "all";
            OnPropertyChanged(nameof(IsMediaAll)); OnPropertyChanged(nameof(IsMediaPhoto)); OnPropertyChanged(nameof(IsMediaVideo));
            OnPropertyChanged(nameof(IsMediaDeleted));
            OnPropertyChanged(nameof(ShowLiveActions)); OnPropertyChanged(nameof(ShowRestore));
        }

        await RefreshAsync();

        // The photo is selected and revealed only when it appears in the result and its index
        // falls within the loaded batch; otherwise the method returns after the refresh.
        var idx = _allFiltered.FindIndex(x => x.Entry.FilePath == filePath);
        if (idx < 0) return;
        var target = idx >= 0 && idx < _flat.Count ? _flat[idx] : null;
        if (target == null) return;

        target.IsSelected = true;
        _selectionAnchor = target;
        SelectionMode = true;
        NotifySelectionChanged();
        RevealPhotoRequested?.Invoke(filePath);
        RevealRowRequested?.Invoke(RowIndexForEntryIndex(idx));
    }

    // ── Range resolution ──

    private static (DateTime From, DateTime To) RangeFor(string id)
    {
        // Presets are inclusive local dates ending today. d7 spans today and the six days before
        // it, d30 spans thirty days, and lastyear covers the whole previous calendar year; any
        // other id means no lower bound.
        var today = DateTime.Today;
        switch (id)
        {
            case "today":     return (today, today);
            case "d7":        return (today.AddDays(-6), today);
            case "d30":       return (today.AddDays(-29), today);
            case "month":     return (new DateTime(today.Year, today.Month, 1), today);
            case "year":      return (new DateTime(today.Year, 1, 1), today);
            case "lastyear":  return (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31));
            default:          return (DateTime.MinValue, today);
        }
    }

    // ── Data ──

    private static CultureInfo Culture => PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.Culture;

    public string LibraryFilter
    {
        get => _libraryFilter;
        set
        {
            // Continues only on a real change. The picker follows the new label, and outside
            // option rebuilding the choice is saved and a new query starts.
            if (!SetProperty(ref _libraryFilter, value)) return;
            OnPropertyChanged(nameof(HasLibraryFolder));
            LibraryPicker.SelectedEntry = SelectedFilterLibrary;
            if (!_updatingFilterOptions)
            {
                PersistPhotosLibraryFilter();
                _ = RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Null for the all-libraries label or for a label no library owns.
    /// </summary>
    private LibraryEntry? SelectedFilterLibrary =>
        _libraryFilter != null && _filterLibraryByLabel.TryGetValue(_libraryFilter, out var lib) ? lib : null;

    /// <summary>
    /// Falls back to the default library when no specific library is selected, so the open-folder
    /// button still works under the all-libraries label.
    /// </summary>
    private string? LibraryFolderPath =>
        (SelectedFilterLibrary ?? _libraryService.DefaultLibrary)?.DirectoryPath;

    public bool HasLibraryFolder => !string.IsNullOrWhiteSpace(LibraryFolderPath);
    public bool SortOldestFirst
    {
        get => _sortOldestFirst;
        private set
        {
            if (SetProperty(ref _sortOldestFirst, value)) OnPropertyChanged(nameof(SortTooltip));
        }
    }
    public string SortTooltip => SortOldestFirst
        ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibSortNewest
        : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibSortOldest;

    public LibraryFilterPickerViewModel LibraryPicker { get; }

    private void ToggleSort()
    {
        // Re-sorts the results already in memory instead of re-querying, rematerializes the loaded
        // prefix from the cache and rebuilds rows. The new direction is saved only when settings
        // exist.
        SortOldestFirst = !SortOldestFirst;
        var settings = _configService.GetApplicationSettings();
        if (settings != null)
        {
            settings.UiPhotosSortOldestFirst = SortOldestFirst;
            _configService.SaveApplicationSettings(settings);
        }
        SortAllFiltered();
        SyncPhotosToAllFiltered();
        RebuildRows();
        RowLayoutInvalidated?.Invoke();
    }

    private void SortAllFiltered()
    {
        // Ties on capture time fall back to a case-insensitive path comparison, matching the order
        // RefreshFilteredAsync produces, so entries with equal timestamps keep a deterministic
        // order.
        _allFiltered.Sort((a, b) =>
        {
            var byDate = SortOldestFirst
                ? a.Entry.TakenDateUtc.CompareTo(b.Entry.TakenDateUtc)
                : b.Entry.TakenDateUtc.CompareTo(a.Entry.TakenDateUtc);
            return byDate != 0 ? byDate : string.Compare(a.Entry.FilePath, b.Entry.FilePath, StringComparison.OrdinalIgnoreCase);
        });
    }

    // Materializes view-models for the loaded batch, reusing those already built.
    private void SyncPhotosToAllFiltered()
    {
        // Builds a new _flat list instead of editing the old one. Rows already handed out keep
        // ranges of the previous list until rebuilt, so every caller follows with RebuildRows or
        // ScheduleRowRebuild.
        var count = Math.Min(_loadedEntryCount, _allFiltered.Count);
        _flat = new List<LibraryPhotoViewModel>(count);
        for (var i = 0; i < count; i++)
        {
            var (library, entry) = _allFiltered[i];
            if (!_materialized.TryGetValue(entry.FilePath, out var photo))
            {
                photo = new LibraryPhotoViewModel(entry, library);
                _materialized[entry.FilePath] = photo;
            }
            _flat.Add(photo);
        }
    }

    private void PersistPhotosLibraryFilter()
    {
        // Saves the selected library's folder path, or null for all libraries; nothing is saved
        // when there is no settings object.
        var settings = _configService.GetApplicationSettings();
        if (settings == null) return;
        settings.UiPhotosLibraryPath = SelectedFilterLibrary?.DirectoryPath;
        _configService.SaveApplicationSettings(settings);
    }

    private void RestorePhotosLibraryFilter(AppSettings? settings)
    {
        // Prefers the saved library path, then the default library, then the first library; with
        // no libraries at all, the filter stays unset. The field is written directly so the
        // constructor's own refresh is the only query.
        var lib = !string.IsNullOrWhiteSpace(settings?.UiPhotosLibraryPath)
            ? _libraryService.FindByPath(settings!.UiPhotosLibraryPath!)
            : null;
        lib ??= _libraryService.DefaultLibrary ?? _libraryService.Libraries.FirstOrDefault();
        if (lib == null) return;

        _libraryFilter = FilterLabel(lib);
        OnPropertyChanged(nameof(LibraryFilter));
        LibraryPicker.SelectedEntry = lib;
    }

    public void SelectLibraryByPath(string? path)
    {
        BuildLibraryFilterOptions();
        var match = string.IsNullOrWhiteSpace(path)
            ? null
            : _libraryService.FindByPath(path!) is { } inner
                ? FilterLabel(inner)
                : null;
        var desired = match is not null && LibraryFilterOptions.Contains(match)
            ? match
            : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibFilterAll;
        // The setter would ignore an unchanged label, so a refresh is started explicitly to reload
        // the same library.
        if (desired == LibraryFilter)
        {
            _ = RefreshAsync();
            return;
        }
        LibraryFilter = desired;
    }

    private void BuildLibraryFilterOptions()
    {
        // Rebuilds the option list and the label map from the service's libraries, then keeps the
        // previous label only if some library still owns it; otherwise it falls back to all
        // libraries. A label produced twice appears once in the list and maps to the later
        // library.
        var previousFilter = _libraryFilter;
        _updatingFilterOptions = true;
        try
        {
            LibraryFilterOptions.Clear();
            LibraryFilterOptions.Add(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibFilterAll);
            _filterLibraryByLabel.Clear();
            foreach (var library in _libraryService.Libraries)
            {
                var label = FilterLabel(library);
                if (!LibraryFilterOptions.Contains(label)) LibraryFilterOptions.Add(label);
                _filterLibraryByLabel[label] = library;
            }
        }
        finally
        {
            _updatingFilterOptions = false;
        }

        _libraryFilter = previousFilter != null && _filterLibraryByLabel.ContainsKey(previousFilter)
            ? previousFilter
            : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibFilterAll;
        OnPropertyChanged(nameof(LibraryFilter));
        OnPropertyChanged(nameof(HasLibraryFolder));
        LibraryPicker.Rebuild();
        LibraryPicker.SelectedEntry = SelectedFilterLibrary;
    }

    // Dropdown label: the friendly display name, with the path appended only when
    // it's needed to tell two identically-named libraries apart.
    private string FilterLabel(LibraryEntry library)
    {
        // Counts the libraries sharing this display name, case-insensitively, every time a label
        // is made. Two libraries both named Photos get labels of the form Photos — followed by
        // their folder path.
        var name = DisplayName(library);
        var duplicates = _libraryService.Libraries.Count(l => string.Equals(DisplayName(l), name, StringComparison.OrdinalIgnoreCase));
        return duplicates > 1 ? $"{name} — {library.DirectoryPath}" : name;
    }

    // The saved friendly name; the raw folder name only as a fallback.
    private static string DisplayName(LibraryEntry library)
    {
        return string.IsNullOrWhiteSpace(library.Name)
            ? LibraryPickerItemViewModel.GetDisplayName(library.DirectoryPath)
            : library.Name!;
    }

    private void BuildTransferTargets()
    {
        // Every library becomes an option, flagged when it is the default. OpenTransferPicker
        // filters out the sources for each request.
        var defaultId = _libraryService.DefaultLibrary?.Id;
        _allTransferOptions = _libraryService.Libraries
            .Select(lib => new LibraryTransferOption(lib, DisplayName(lib), lib.Id == defaultId))
            .ToList();
    }

    private void OpenTransferPicker(bool move)
    {
        OpenTransferPicker(move, CurrentSelection());
    }

    private List<LibraryPhotoViewModel> CurrentSelection() =>
        _flat.Where(p => p.IsSelected).ToList();

    private void OpenViewerTransferPicker(bool move)
    {
        var selected = CurrentSelection();
        if (selected.Count == 0 && ViewerPhoto != null)
            selected = new List<LibraryPhotoViewModel> { ViewerPhoto };
        OpenTransferPicker(move, selected);
    }

    private void OpenTransferPicker(bool move, IReadOnlyList<LibraryPhotoViewModel> selected)
    {
        // The picker opens only for a non-empty selection. It leaves out every library that is the
        // source of any chosen photo, shows the first three remaining libraries as quick buttons
        // and puts the rest in the searchable list.
        if (selected.Count == 0) return;
        _pendingTransferPhotos = selected.ToList();

        // Source-library vs target-library: exclude targets in the same library.
        var sourceIds = new HashSet<string>(
            selected.Select(p => p.LibraryId).Where(id => !string.IsNullOrEmpty(id))!);
        var candidates = _allTransferOptions
            .Where(o => !sourceIds.Contains(o.Library.Id))
            .ToList();
        _transferCandidates = candidates;
        _transferFilterText = string.Empty;

        TransferTargetLibraries.Clear();
        foreach (var option in candidates.Take(3)) TransferTargetLibraries.Add(option);
        ApplyTransferFilter();

        var sourceNames = selected.Select(p => p.LibraryName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .ToList();
        // A single distinct named source gives the from-library wording with the count. Mixed or
        // unnamed sources fall back to the plain selection-count text.
        TransferContextText = sourceNames.Count == 1
            ? (selected.Count == 1
                ? string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.TransferContext1FromFormat, sourceNames[0])
                : string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.TransferContextNFromFormat, selected.Count, sourceNames[0]))
            : selected.Count == 1
                ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.RecSelected1
                : string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.RecSelectedNFormat, selected.Count);

        TransferPickerIsMove = move;
        TransferPickerVisible = true;
    }

    private async Task CreateNewLibraryAndTransferAsync()
    {
        // The picker closes before the folder dialog opens. Cancelling the dialog or the layout
        // choice ends the flow, and a folder that is already a library only shows a toast, with no
        // transfer.
        var isMove = TransferPickerIsMove;
        TransferPickerVisible = false;

        var path = await _dialogService.BrowseFolderAsync(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibAddTitle);
        if (string.IsNullOrWhiteSpace(path)) return;

        var existing = _libraryService.FindByPath(path);
        if (existing != null)
        {
            ShowToast(string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibExistsToastFormat, DisplayName(existing)));
            return;
        }

        var layoutPick = await _dialogService.ShowListSelectionAsync(
            PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibLayoutPickTitle,
            new List<string>
            {
                PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibLayoutByDate,
                PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibLayoutPool
            },
            PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibLayoutPickMessage);
        if (layoutPick < 0) return;

        // Choice 1 creates a Pool layout and choice 0 a ByDate layout; negative choices have
        // already returned.
        var target = _libraryService.AddOrGet(path, out _,
            layoutPick == 1 ? PhotoOrganizer.Core.Models.LibraryLayout.Pool : PhotoOrganizer.Core.Models.LibraryLayout.ByDate);
        await TransferSelectedAsync(target, isMove);
    }

    private async Task TransferSelectedAsync(LibraryEntry? target, bool move)
    {
        // IsTransferring blocks a second transfer while one is running. Copy and move both start
        // as a copy; a move then asks, through the confirm overlay, to remove only the sources
        // that copied, so nothing leaves the source library before the user confirms.
        if (target == null || IsTransferring) return;
        var selected = _pendingTransferPhotos;
        if (selected.Count == 0) return;

        IsTransferring = true;
        try
        {
            var paths = selected.Select(p => p.FilePath).ToList();
            var result = await _libraryTransferService.CopyToLibraryAsync(paths, target.DirectoryPath, CancellationToken.None);

            if (result.SucceededSourcePaths.Count == 0)
            {
                ExitSelection();
                ShowToast(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.TransferFailed);
                return;
            }

            // The target is touched only after at least one file has copied.
            _libraryService.Touch(target.Id);
            var targetName = DisplayName(target);

            if (move)
            {
                // Only remove from the grid what actually copied — a failed copy
                // must not take the photo's library record away.
                var succeededSet = new HashSet<string>(result.SucceededSourcePaths, StringComparer.OrdinalIgnoreCase);
                var moved = selected.Where(p => succeededSet.Contains(p.FilePath)).ToList();
                ExitSelection();
                RequestDeleteAfterMove(moved, targetName);
            }
            else
            {
                ExitSelection();
                ShowToast(result.SucceededSourcePaths.Count == 1
                    ? string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.TransferCopied1Format, targetName)
                    : string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.TransferCopiedNFormat, result.SucceededSourcePaths.Count, targetName));
            }
        }
        finally
        {
            IsTransferring = false;
        }
    }

    private void RequestDeleteAfterMove(List<LibraryPhotoViewModel> photos, string targetLibraryName)
    {
        // The confirm overlay reuses the delete path: a non-null move target switches the wording,
        // and the disk toggle starts from the saved setting.
        if (photos.Count == 0) return;
        _pendingDeletePhotos = photos;
        _confirmMoveTarget = targetLibraryName;
        _deleteFromDisk = _configService.GetApplicationSettings()?.RemoveFromDisk ?? false;
        OnPropertyChanged(nameof(DeleteFromDisk));
        UpdateConfirmText();
        ConfirmVisible = true;
    }

    // Target library name of a move's delete step; null for a plain delete.
    private string? _confirmMoveTarget;

    private void UpdateConfirmText()
    {
        var n = _pendingDeletePhotos.Count;
        var lm = PhotoCleaner.Avalonia.Services.LocalizationManager.Instance;
        // Move confirmations name the target library, plain deletes don't. In both cases, the body
        // depends on whether files go to the recycle bin or only leave the index.
        if (_confirmMoveTarget != null)
        {
            ConfirmTitle = n == 1
                ? lm.MoveDeleteTitle1
                : string.Format(lm.MoveDeleteTitleNFormat, n);
            ConfirmBody = n == 1
                ? string.Format(_deleteFromDisk ? lm.MoveDeleteBody1Format : lm.MoveDeleteBodyKeep1Format, _confirmMoveTarget)
                : string.Format(_deleteFromDisk ? lm.MoveDeleteBodyNFormat : lm.MoveDeleteBodyKeepNFormat, _confirmMoveTarget);
            return;
        }
        ConfirmTitle = n == 1
            ? lm.DelTitle1
            : string.Format(lm.DelTitleNFormat, n);
        ConfirmBody = n == 1
            ? (_deleteFromDisk ? lm.DelBody1 : lm.DelBodyKeep1)
            : (_deleteFromDisk ? lm.DelBodyN : lm.DelBodyKeepN);
    }

    // `preserveScanGeneration: true` keeps the current generation so batches from
    // a scan already in flight are still accepted after this refresh.
    private async Task RefreshAsync(bool preserveScanGeneration = false)
    {
        // Page reactivation and a scan that outlived its query pass true so a scan already in
        // flight keeps merging; any other refresh takes a new generation. For example, at
        // generation 4 a filter change makes it 5, and batches from scans started under 4 are
        // dropped; such a scan runs the query again when it ends. IsFiltering is cleared only by the
        // refresh that still owns the latest generation.
        var generation = preserveScanGeneration ? _queryGeneration : ++_queryGeneration;
        IsFiltering = true;
        try
        {
            await RefreshFilteredAsync(generation);
        }
        finally
        {
            if (generation == _queryGeneration) IsFiltering = false;
        }
    }

    private async Task RefreshFilteredAsync(int generation)
    {
        // Resolves the period to local dates. "all" has no lower bound; custom uses the date parts
        // of the picked values, with an open start meaning no lower bound and an open end meaning
        // today.
        var (fromL, toL) = _period switch
        {
            "all" => (DateTime.MinValue, DateTime.Today),
            "custom" => (
                _customFrom?.Date ?? DateTime.MinValue,
                _customTo?.Date ?? DateTime.Today),
            _ => RangeFor(_period)
        };
        // The lower bound is midnight of the first day and the upper bound the last tick of the
        // last day, both converted to UTC; MinValue means no lower bound at all.
        var fromUtc = fromL == DateTime.MinValue ? (DateTime?)null : fromL.ToUniversalTime();
        var toUtc = toL.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
        // Spans under 31 days group by day: today, d7, d30 and the current month do. year,
        // lastyear, all and long custom ranges group by month.
        _groupByDay = (toL.Date - fromL.Date).TotalDays < 31;

        // A specific label with no matching library yields no libraries, and so an empty result
        // rather than all libraries.
        var libraries = !string.IsNullOrEmpty(_libraryFilter) && _libraryFilter != PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibFilterAll
            ? _filterLibraryByLabel.TryGetValue(_libraryFilter, out var lib) ? new List<LibraryEntry> { lib } : new List<LibraryEntry>()
            : _libraryService.Libraries.ToList();

        // The timeline spans every indexed month of the chosen libraries, not only the months that
        // pass the period or media filter.
        _timelineMonths = LoadTimelineMonths(libraries);

        // If every library's index is cached, gather synchronously so the page
        // paints in one frame; otherwise gather on the threadpool.
        var allCached = libraries.All(l => _libraryContentService.IsIndexCached(l.DirectoryPath));
        var warm = allCached
            ? GatherFiltered(libraries, fromUtc, toUtc)
            : await Task.Run(() => GatherFiltered(libraries, fromUtc, toUtc));
        if (generation != _queryGeneration) return;  // a newer query started

        var gathered = SortOldestFirst
            ? warm.OrderBy(x => x.Entry.TakenDateUtc).ThenBy(x => x.Entry.FilePath, StringComparer.OrdinalIgnoreCase).ToList()
            : warm.OrderByDescending(x => x.Entry.TakenDateUtc).ThenBy(x => x.Entry.FilePath, StringComparer.OrdinalIgnoreCase).ToList();

        // Every refresh replaces the result, rebuilds the path set, clears the view-model cache
        // and starts again from a single batch.
        _allFiltered = gathered;
        _entryPaths = new HashSet<string>(gathered.Select(x => x.Entry.FilePath), StringComparer.OrdinalIgnoreCase);
        _materialized.Clear();
        _loadedEntryCount = PhotoBatchSize;
        SyncPhotosToAllFiltered();
        RebuildRows();

        // "Recently removed" skips the background scan: it's a browse view over
        // entries that already exist in the index.
        if (!IsMediaDeleted)
            await ScanUnindexedLibrariesAsync(libraries, fromUtc, toUtc, generation);
    }

    private List<(LibraryEntry Library, LibraryContentEntry Entry)> GatherFiltered(List<LibraryEntry> libraries, DateTime? fromUtc, DateTime toUtc)
    {
        // Runs on the threadpool when any index is uncached, reading the media filter at that
        // moment. Recently-removed entries are date-filtered here, while live entries get the date
        // range from GetEntries and the media filter afterwards.
        var result = new List<(LibraryEntry Library, LibraryContentEntry Entry)>();
        foreach (var library in libraries)
        {
            if (IsMediaDeleted)
            {
                foreach (var entry in _libraryContentService.GetDeletedEntries(library.DirectoryPath))
                {
                    if (fromUtc.HasValue && entry.TakenDateUtc < fromUtc.Value) continue;
                    if (entry.TakenDateUtc > toUtc) continue;
                    result.Add((library, entry));
                }
                continue;
            }

            foreach (var entry in _libraryContentService.GetEntries(library.DirectoryPath, fromUtc, toUtc))
            {
                if (MatchesMediaType(entry.IsVideo)) result.Add((library, entry));
            }
        }
        return result;
    }

    // Spawn detached background scans for any library without a complete index.
    // Each one runs independently of the calling query — toggling the
    // period / media filter does NOT cancel them, so the user sees results
    // accumulate instead of starting over every time. A small set guards
    // against double-spawning the same library.
    private async Task ScanUnindexedLibrariesAsync(IEnumerable<LibraryEntry> libraries, DateTime? fromUtc, DateTime? toUtc, int generation)
    {
        // Index checks run on the threadpool. A library is skipped when its index is complete or
        // when it is already in _scanningLibraries; otherwise a scan starts without being awaited,
        // tagged with this query's range and generation.
        foreach (var library in libraries)
        {
            // Trigger a background walk when the index is missing OR when it
            // exists but is flagged as an interrupted scan — otherwise a
            // library that was ever walked but stopped partway through would
            // keep returning the partial index forever.
            var (hasIndex, interrupted) = await Task.Run(() =>
                (_libraryContentService.HasIndex(library.DirectoryPath),
                 _libraryContentService.HasInterruptedScan(library.DirectoryPath)));
            if (hasIndex && !interrupted) continue;
            if (!_scanningLibraries.Add(library.DirectoryPath)) continue; // already running
            _ = ScanLibraryInBackgroundAsync(library, fromUtc, toUtc, generation);
        }
    }

    private async Task ScanLibraryInBackgroundAsync(LibraryEntry library, DateTime? fromUtc, DateTime? toUtc, int generation)
    {
        // Only one full library walk at a time — see _backgroundScanGate.
        await _backgroundScanGate.WaitAsync();
        // IsScanning turns on only once the gate is acquired. It turns off only when the set of
        // scanning libraries is empty, and that set includes libraries still queued on the gate.
        IsScanning = true;
        _scanStatus.Begin(library.DirectoryPath,
            string.IsNullOrWhiteSpace(library.Name) ? Path.GetFileName(library.DirectoryPath) : library.Name);
        try
        {
            // Runs with no cancellation, so a scan keeps updating the index even after a newer
            // query stops its batches from being merged. The scan status view model supplies the
            // pause token and receives progress reports.
            await Task.Run(() => _libraryContentService.ScanLibraryAsync(
                library.DirectoryPath,
                batch =>
                {
                    // Batches are merged on the UI thread; the row rebuild is
                    // coalesced (see ScheduleRowRebuild).
                    Dispatcher.UIThread.Post(() => OnScanBatch(library, batch, fromUtc, toUtc, generation));
                },
                CancellationToken.None,
                _scanStatus.PauseToken,
                entry => _scanStatus.Report(library.DirectoryPath, entry),
                seen => _scanStatus.ReportWalk(library.DirectoryPath, seen)
            ));
        }
        catch
        {
            // Cancel / IO errors — the partial index is still useful, and we'll
            // try again the next time the user opens a filter.
        }
        finally
        {
            // The gate is released in finally, so a failing scan doesn't block the next library.
            _scanStatus.End(library.DirectoryPath);
            _backgroundScanGate.Release();
            _scanningLibraries.Remove(library.DirectoryPath);
            if (_scanningLibraries.Count == 0) IsScanning = false;
            // A query that started during this scan dropped its batches and did not restart it,
            // so it is run again over what the scan indexed (on return when the page is away).
            if (generation != _queryGeneration)
            {
                if (_pageActive) _ = RefreshAsync(preserveScanGeneration: true); else _scanBacklog = true;
            }
        }
    }

    private void OnScanBatch(LibraryEntry library, IReadOnlyList<LibraryContentEntry> batch, DateTime? fromUtc, DateTime? toUtc, int generation)
    {
        if (generation != _queryGeneration) return;  // a newer query started
        MergeScanBatch(library, batch, fromUtc, toUtc, deferRowRebuild: true);
    }

    // Page visibility gating. On deactivate, drop the bitmaps of the tiles still
    // active in the grid; on reactivate, either re-run the query (a scan merged
    // batches while away) or reload the released thumbnails. The scroll position
    // is kept — rows are not rebuilt otherwise.
    internal void SetPageActive(bool active)
    {
        // Deactivation releases bitmaps but keeps the photos in _activeGridPhotos, so reactivation
        // knows which tiles to reload. On reactivation a scan backlog takes priority, and because
        // the refresh rebuilds everything, no separate reload is needed.
        if (_pageActive == active) return;
        _pageActive = active;
        if (!active)
        {
            foreach (var photo in _activeGridPhotos)
            {
                if (photo.Image != null) _thumbnailsReleased = true;
                photo.ReleaseThumbnail();
            }
            return;
        }

        if (_scanBacklog)
        {
            // Scan batches arrived while the page was inactive and were skipped
            // (MergeScanBatch returns early then). Re-run the query on return
            // instead of replaying the missed batches.
            _scanBacklog = false;
            _thumbnailsReleased = false;
            _ = RefreshAsync(preserveScanGeneration: true);
        }
        else if (_thumbnailsReleased)
        {
            _thumbnailsReleased = false;
            foreach (var photo in _activeGridPhotos)
            {
                if (photo.Image == null) photo.LoadThumbnailAsync(UseLargeThumbs, LargeThumbDecodeSize);
            }
        }
    }

    // Merges a scanned batch into the current result set, dedupes against
    // existing paths, and recomputes the totals so the UI ticks up as the
    // backfill walks the folder.
    internal void MergeScanBatch(LibraryEntry library, IReadOnlyList<LibraryContentEntry> batch, DateTime? fromUtc, DateTime? toUtc, bool deferRowRebuild = false)
    {
        // Page is on another nav view → just remember the scan ran; the first
        // SetPageActive(true) after the user returns re-runs the query.
        if (!_pageActive) { _scanBacklog = true; return; }

        // The filter below compares local times; convert the bounds once.
        var fromLocal = fromUtc?.ToLocalTime();
        var toLocal = toUtc?.ToLocalTime();
        // Bounds arrive in UTC, and both the bounds and the entries are compared in local time. An
        // entry passes when it matches the media filter and lies within the inclusive range; a
        // missing bound leaves that side open.
        var merged = batch.Where(e =>
        {
            if (!MatchesMediaType(e.IsVideo)) return false;
            var ts = e.TakenDateUtc.ToLocalTime();
            if (fromLocal.HasValue && ts < fromLocal.GetValueOrDefault()) return false;
            return !toLocal.HasValue || ts <= toLocal.GetValueOrDefault();
        }).ToList();

        // Paths already in _entryPaths are skipped, so a rescanned file keeps its earlier record
        // and position. When nothing new arrives, the method returns before sorting or rebuilding.
        var added = 0;
        foreach (var e in merged)
        {
            if (!_entryPaths.Add(e.FilePath)) continue;  // already in _allFiltered
            _allFiltered.Add((library, e));
            added++;
        }
        if (added == 0) return;

        var batchMonthsChanged = false;
        // Months come from every entry that passed the filter, including ones skipped as
        // duplicates. The list is re-sorted only when a month was actually added, which keeps it
        // ordered for the timeline math.
        foreach (var date in merged.Select(entry => entry.TakenDateUtc.ToLocalTime()))
        {
            var month = (date.Year, date.Month);
            if (_timelineMonths.Contains(month)) continue;
            _timelineMonths.Add(month);
            batchMonthsChanged = true;
        }

        if (batchMonthsChanged)
        {
            _timelineMonths = _timelineMonths
                .OrderBy(item => item.Year)
                .ThenBy(item => item.Month)
                .ToList();
        }

        // The full result is re-sorted so new entries land in date order, then the loaded prefix
        // is rematerialized. Scan batches defer the row rebuild, while direct callers rebuild at
        // once.
        SortAllFiltered();
        SyncPhotosToAllFiltered();
        if (deferRowRebuild)
            ScheduleRowRebuild();
        else
            RebuildRows();
    }

    private bool _rowRebuildScheduled;

    // Background scans emit many batches; a trailing-edge debounce coalesces
    // them into one row rebuild per 350ms, which also keeps the scroll position
    // from being yanked around while a scan is in flight.
    private void ScheduleRowRebuild()
    {
        // Only the first batch in a quiet period schedules a rebuild. Later batches within the 350
        // ms window are still picked up, because the rebuild reads the current _flat when it runs.
        if (_rowRebuildScheduled) return;
        _rowRebuildScheduled = true;
        _ = CoalesceRowRebuildAsync();
    }

    private async Task CoalesceRowRebuildAsync()
    {
        try
        {
            // The flag is cleared in finally, so the next batch after this rebuild schedules
            // another one.
            await Task.Delay(350);
            RebuildRows();
        }
        finally
        {
            _rowRebuildScheduled = false;
        }
    }

    // Diagnostic: count of materialized photo view-models.
    internal int MaterializedCount => _materialized.Count;

    private string PhotoCaption(LibraryPhotoViewModel photo)
    {
        // Day groups caption the time, with midnight shown as a dash: 14:05 reads 14:05 and 00:00
        // reads —. Month groups caption the full date in the active culture.
        return _groupByDay
            ? photo.Taken.TimeOfDay == TimeSpan.Zero ? "—" : photo.Taken.ToString("HH:mm")
            // In month groups, captions show the full date.
            : photo.Taken.ToString("dd MMM yyyy", Culture);
    }

    private static string BuildCountText(int n) =>
        $"{n} {(n == 1 ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibPhoto1 : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibPhotoN)}";

    private void UpdateTotalsAndEmpty()
    {
        // The total counts and sizes only the loaded batch, while the empty state looks at the
        // whole result, so a result beyond the batch is never shown as empty. Selection state is
        // refreshed too, because the loaded photos may have changed.
        var n = _flat.Count;
        TotalText = $"{n} {(n == 1 ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibPhoto1 : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibPhotoN)} · " + FormatSize(_flat.Sum(p => p.Bytes));
        IsEmpty = _allFiltered.Count == 0;
        NotifySelectionChanged();
    }

    private void NotifySelectionChanged()
    {
        // Counts over the loaded batch only.
        var sel = _flat.Count(p => p.IsSelected);
        SelectionText = sel == 1 ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.RecSelected1 : string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.RecSelectedNFormat, sel);
        OnPropertyChanged(nameof(HasAnySelection));
        OnPropertyChanged(nameof(HasSingleSelection));
    }

    private void ExitSelection()
    {
        // The range anchor is kept, so a later shift-click can still extend from it.
        SelectionMode = false;
        foreach (var p in _flat) p.IsSelected = false;
        NotifySelectionChanged();
    }

    private void ToggleSelectAll()
    {
        // Acts on the loaded batch only: when every photo is selected, all are cleared; otherwise
        // all are selected. Clearing leaves selection mode on.
        var allSelected = _flat.Count > 0 && _flat.All(p => p.IsSelected);
        if (!allSelected && _flat.Count > 0) SelectionMode = true;
        foreach (var p in _flat) p.IsSelected = !allSelected;
        NotifySelectionChanged();
    }

    private void ToggleTile(PhotoTileViewModel tile)
    {
        if (tile != null) ToggleSelection(tile.Photo);
    }

    // A click toggles this photo. Shift-click (RangeSelectModifier, wired from
    // the view) selects the whole run between the anchor — the last toggled
    // photo — and this photo.
    private void ToggleSelection(LibraryPhotoViewModel photo)
    {
        // A shift-click with a usable anchor selects every photo between anchor and target,
        // inclusive, without clearing others or moving the anchor; an anchor at index 3 and a
        // shift-click on index 8 selects indexes 3 through 8. Without an anchor, or when either
        // photo is no longer loaded, it falls back to a plain toggle that also sets the new
        // anchor.
        if (photo == null) return;
        SelectionMode = true;
        var range = RangeSelectModifier;
        RangeSelectModifier = false;
        if (range && TrySelectRangeTo(photo))
        {
            NotifySelectionChanged();
            return;
        }
        photo.IsSelected = !photo.IsSelected;
        _selectionAnchor = photo;
        NotifySelectionChanged();
    }

    private bool TrySelectRangeTo(LibraryPhotoViewModel target)
    {
        // Without an anchor, the first selected photo in display order serves as one.
        var anchor = _selectionAnchor ?? _flat.FirstOrDefault(p => p.IsSelected);
        if (anchor == null) return false;
        var a = _flat.IndexOf(anchor);
        var b = _flat.IndexOf(target);
        if (a < 0 || b < 0) return false;   // one of them was filtered out since
        if (a > b) (a, b) = (b, a);
        for (var i = a; i <= b; i++) _flat[i].IsSelected = true;
        return true;
    }

    private string DayLabel(DateTime d)
    {
        // Today and yesterday use fixed localized labels. Other days get weekday, day and month,
        // with the year appended only outside the current year, and the first letter is
        // capitalized because the culture may write weekdays in lower case.
        if (d.Date == DateTime.Today) return PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibToday;
        if (d.Date == DateTime.Today.AddDays(-1)) return PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.LibYesterday;
        // Day-header format comes from the active culture; the year is added
        // only for other years.
        return Capitalize(d.ToString("dddd d MMMM" + (d.Year != DateTime.Today.Year ? " yyyy" : ""), Culture));
    }

    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..];

    // `{0} MB` below 1000 MB, `{0} GB` above.
    public static string FormatSize(long bytes)
    {
        // Uses binary units: 500 × 1048576 bytes shows as 500 MB, 1500 MiB as 1500 / 1024 ≈ 1.46,
        // shown as 1.5 GB, and 2048 MiB as 2 GB.
        var mb = bytes / 1048576.0;
        return mb < 1000
            ? $"{mb:0} {PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.UnitMb}"
            : $"{mb / 1024.0:0.#} {PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.UnitGb}";
    }

    // OpenViewer is a click handler: when multi-select is active, route to
    // toggle-select instead of opening the viewer. The middle-click override
    // path passes `force: true` to bypass that bounce.
    private void OpenViewer(PhotoTileViewModel? tile, bool force = false)
    {
        // Null tiles are ignored. In selection mode a normal click toggles the tile, and only the
        // forced path opens the viewer.
        if (tile == null) return;
        if (SelectionMode && !force)
        {
            ToggleTile(tile);
            return;
        }
        OpenViewerOnPhoto(tile.Photo);
    }

    private void OpenViewerOnPhoto(LibraryPhotoViewModel? photo)
    {
        // The viewer works on a snapshot of the loaded batch, so later loads and scan merges don't
        // shift its indexes. An unknown photo opens at the first item, and an empty batch leaves
        // the viewer hidden.
        _viewerList = _flat.ToList();
        _viewerIndex = photo != null ? _viewerList.FindIndex(p => p.Id == photo.Id) : -1;
        if (_viewerIndex < 0) _viewerIndex = 0;

        SetCurrentPhoto(_viewerList.Count > 0 ? _viewerList[_viewerIndex] : null);
        RebuildViewerFilmstrip();
        ViewerVisible = ViewerPhoto != null;

        if (ViewerPhoto != null)
        {
            ViewerPhoto.LoadFullImageAsync();
            ViewerPhoto.LoadMetadataAsync();
        }
        NotifyViewerNav();
    }

    private void StartSlideshow()
    {
        // Does nothing when no slideshow was passed to the constructor. Each slide keeps closures
        // onto its photo, so selecting in the slideshow goes through ToggleSelection and updates
        // the grid's selection; playback starts at the viewer's current index.
        if (_slideshow == null || _viewerList.Count == 0) return;
        _slideshow.Start(_viewerList
            .Select(p => new Models.SlideItem(p.FilePath, p.IsVideo)
            {
                GetSelected = () => p.IsSelected,
                ToggleSelect = () => ToggleSelection(p)
            })
            .ToList(), _viewerIndex);
    }

    private void RebuildViewerFilmstrip()
    {
        ViewerFilmstrip.Clear();
        // With 500 photos and the viewer at index 100, the window covers indexes 40 through 239,
        // which is 200 items.
        if (_viewerList.Count == 0 || _viewerIndex < 0) return;
        // A window around the current photo, not the whole list.
        var start = Math.Max(0, _viewerIndex - ViewerFilmstripBeforeCount);
        var end = Math.Min(_viewerList.Count, _viewerIndex + ViewerFilmstripAfterCount);
        for (var i = start; i < end; i++) ViewerFilmstrip.Add(_viewerList[i]);
    }

    private void Step(int delta)
    {
        // Steps beyond either end are ignored. Each step swaps the current photo, rebuilds the
        // filmstrip window around it and starts loading the new full image and metadata.
        var next = _viewerIndex + delta;
        if (next < 0 || next >= _viewerList.Count) return;
        _viewerIndex = next;
        SetCurrentPhoto(_viewerList[_viewerIndex]);
        RebuildViewerFilmstrip();
        ViewerPhoto.LoadFullImageAsync();
        ViewerPhoto.LoadMetadataAsync();
        NotifyViewerNav();
    }

    private void JumpTo(LibraryPhotoViewModel? photo)
    {
        if (photo == null) return;
        // Filmstrip clicks become a relative step, so they share Step's bounds checks and loading.
        var idx = _viewerList.FindIndex(p => p.Id == photo.Id);
        if (idx >= 0) Step(idx - _viewerIndex);
    }

    private void SetCurrentPhoto(LibraryPhotoViewModel? photo)
    {
        // Drop the full-size decode from the photo we're leaving — full images
        // are only resident for the one photo on screen.
        if (ViewerPhoto != null)
        {
            // Leaving a photo clears its current flag and drops its full image, unless the same
            // photo is being set again.
            ViewerPhoto.IsCurrent = false;
            if (ViewerPhoto != photo) ViewerPhoto.ReleaseFullImage();
        }
        ViewerPhoto = photo;
        if (ViewerPhoto != null) ViewerPhoto.IsCurrent = true;
    }

    private void NotifyViewerNav()
    {
        // The prev and next commands' CanExecute also depends on the index, so both are
        // re-evaluated.
        OnPropertyChanged(nameof(ViewerHasPrev));
        OnPropertyChanged(nameof(ViewerHasNext));
        OnPropertyChanged(nameof(ViewerPosition));
        OnPropertyChanged(nameof(ViewerSizeText));
        (ViewerPrevCommand as RelayCommand)?.NotifyCanExecuteChanged();
        (ViewerNextCommand as RelayCommand)?.NotifyCanExecuteChanged();
    }

    // Opens the file through its default-app association (UseShellExecute).
    private static void OpenWithDefaultApp(string filePath)
    {
        // A missing file is a no-op, and any launch exception is swallowed.
        try { if (System.IO.File.Exists(filePath)) ShellCommands.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true }); }
        catch { }
    }

    private void RequestDelete(List<string> ids)
    {
        // Ids are matched case-insensitively and only against the loaded batch; when nothing
        // matches, the confirmation never opens.
        var idSet = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        var targets = _flat.Where(p => idSet.Contains(p.Id)).ToList();
        if (targets.Count == 0) return;
        _pendingDeletePhotos = targets;
        _confirmMoveTarget = null;
        _deleteFromDisk = _configService.GetApplicationSettings()?.RemoveFromDisk ?? false;
        OnPropertyChanged(nameof(DeleteFromDisk));
        UpdateConfirmText();
        ConfirmVisible = true;
    }

    private async Task ConfirmDeleteAsync()
    {
        // The pending list is taken and cleared before any work, so a second confirm does nothing.
        // The progress bar starts only when deleting from disk, but End runs in every case.
        ConfirmVisible = false;
        var photos = _pendingDeletePhotos;
        _pendingDeletePhotos = new List<LibraryPhotoViewModel>();
        if (photos.Count == 0) return;

        var deleteFromDisk = DeleteFromDisk;
        if (deleteFromDisk) _deleteProgress.Begin(photos.Count);
        try
        {
            // Recycling and thumbnail cleanup run on a background thread with a
            // live progress bar; the index write follows, then the UI rebuild.
            var (pending, movedIds) = await Task.Run(() =>
            {
                var recycled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (deleteFromDisk)
                {
                    // Recycle in chunks so the progress bar ticks as the shell
                    // works through the list.
                    foreach (var chunk in photos.Select(p => p.FilePath).Chunk(RecycleProgressChunkSize))
                    {
                        foreach (var f in _recycleBinService.SendToRecycleBin(chunk)) recycled.Add(f);
                        _deleteProgress.Advance(chunk.Length);
                    }
                }
                var removed = new List<(LibraryContentEntry Entry, string Library)>();
                var moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var photo in photos)
                {
                    // Without disk deletion, every photo counts as removed from the index. With
                    // it, only the paths the recycle bin service reports back count, and for those
                    // the thumbnail file is deleted when one can be found, with errors ignored.
                    if (!deleteFromDisk || recycled.Contains(photo.FilePath))
                    {
                        removed.Add((photo.ToEntry(), photo.LibraryPath));
                        moved.Add(photo.Id);
                        // A recycled file's thumbnail would otherwise stay behind.
                        if (deleteFromDisk)
                        {
                            try
                            {
                                // Use the stored thumbnail path; fall back to the
                                // helper when there is none.
                                var thumbPath = !string.IsNullOrEmpty(photo.ThumbPath) && File.Exists(photo.ThumbPath)
                                    ? photo.ThumbPath
                                    : InternalFolderHelper.GetExistingThumbnailPath(photo.FilePath);
                                if (thumbPath != null) File.Delete(thumbPath);
                            }
                            catch { }
                        }
                    }
                }
                return (removed, moved);
            });
            // Index entries are removed on the threadpool, with one call per library path.
            await Task.Run(() =>
            {
                // One removal call per library.
                foreach (var group in pending.GroupBy(p => p.Library))
                    _libraryContentService.RemoveEntries(group.Key, group.Select(p => p.Entry));
            });

            // Unsync only the photos actually removed — failed recycles keep
            // their recent entry.
            _recentSyncService.RemoveByFilePath(pending.Select(p => p.Entry.FilePath));

            // The grid, and the viewer list when the viewer shows a removed photo, are updated
            // only after the index writes; the selection is cleared either way.
            RemoveFromGrid(movedIds);

            if (ViewerVisible && ViewerPhoto != null && movedIds.Contains(ViewerPhoto.Id))
                AdvanceViewerAfterDelete(movedIds);

            ExitSelection();
            // Anything not removed counts as failed, so 10 photos with 8 recycled report 2
            // failures instead of a success message.
            var failed = photos.Count - movedIds.Count;
            ShowToast(failed > 0
                ? (failed == 1 ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastDelFailed1 : string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastDelFailedNFormat, failed))
                : movedIds.Count == 1
                    ? (deleteFromDisk ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastDel1 : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastRemovedKeep1)
                    : string.Format(deleteFromDisk ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastDelNFormat : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastRemovedKeepNFormat, movedIds.Count));
        }
        finally
        {
            _deleteProgress.End();
        }
    }

    private void RestoreSelected()
    {
        // Restores the selected photos of the recently-removed view. Only entries whose file still
        // exists are restored, with one call per library.
        var selected = _flat.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0) return;

        // Restore promises a working file: entries whose source is gone stay
        // removed.
        var restorable = selected.Where(p => File.Exists(p.FilePath)).ToList();
        // With 5 selected and 3 files present, 3 are restored and the toast reports 3 restored and
        // 2 skipped. With none present, nothing changes except the toast.
        var skipped = selected.Count - restorable.Count;

        if (restorable.Count > 0)
        {
            foreach (var group in restorable.GroupBy(p => p.LibraryPath))
                _libraryContentService.RestoreEntries(group.Key, group.Select(p => p.ToEntry()));
            RemoveFromGrid(new HashSet<string>(restorable.Select(p => p.Id), StringComparer.OrdinalIgnoreCase));
            ExitSelection();
        }

        ShowToast(restorable.Count switch
        {
            0 => string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastRestoreMissingFormat, skipped),
            1 when skipped == 0 => PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastRestored1,
            _ => skipped == 0 ? string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastRestoredNFormat, restorable.Count) : string.Format(PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastRestoredSomeFormat, restorable.Count, skipped)
        });
    }

    private void AdvanceViewerAfterDelete(HashSet<string> deletedIds)
    {
        // Keeps the same index, so the next photo moves into the deleted one's place; deleting the
        // last photo clamps to the new last item, so index 9 of 10 becomes 8. An emptied list
        // closes the viewer.
        var prevIndex = _viewerIndex;
        _viewerList.RemoveAll(p => deletedIds.Contains(p.Id));
        for (int i = ViewerFilmstrip.Count - 1; i >= 0; i--)
            if (deletedIds.Contains(ViewerFilmstrip[i].Id)) ViewerFilmstrip.RemoveAt(i);

        if (_viewerList.Count == 0)
        {
            ViewerVisible = false;
            ViewerPhoto = null;
            return;
        }

        _viewerIndex = Math.Min(prevIndex, _viewerList.Count - 1);
        SetCurrentPhoto(_viewerList[_viewerIndex]);
        RebuildViewerFilmstrip();
        ViewerPhoto.LoadFullImageAsync();
        ViewerPhoto.LoadMetadataAsync();
        NotifyViewerNav();
    }

    private void RemoveFromGrid(HashSet<string> ids)
    {
        // Drops the entries from every structure behind the grid, including the path set and the
        // cache, then rebuilds the rows.
        _allFiltered.RemoveAll(x => ids.Contains(x.Entry.FilePath));
        _entryPaths.RemoveWhere(ids.Contains);
        foreach (var id in ids) _materialized.Remove(id);
        _flat.RemoveAll(p => ids.Contains(p.Id));
        RebuildRows();
    }

    private async Task CopyViewerImageToClipboardAsync()
    {
        // Copies the file the viewer is showing, at full size — never the
        // scaled-down displayed bitmap and never a thumbnail.
        var photo = ViewerPhoto;
        // Videos are ignored. The clipboard service receives the file path, and the outcome is
        // shown as a success or failure toast.
        if (photo is null || photo.IsVideo) return;
        var ok = await _clipboardService.TrySetImageFileAsync(photo.FilePath);
        ShowToast(ok ? PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastPhotoCopied : PhotoCleaner.Avalonia.Services.LocalizationManager.Instance.ToastCopyFailed);
    }

    private async void ShowToast(string text)
    {
        // Cancelling the previous timer stops it from hiding this newer toast. Each toast stays
        // for six seconds unless a newer one replaces it.
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _toastCts = cts;
        ToastText = text;
        ToastVisible = true;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(6), cts.Token);
            if (!cts.IsCancellationRequested) ToastVisible = false;
        }
        catch (TaskCanceledException) { /* superseded by a newer toast */ }
    }

    private CancellationTokenSource? _toastCts;
}
