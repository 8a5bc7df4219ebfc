/*
 * Presents one finished import run, held as a ProcessingHistory, as bindable values for the
 * summary screen. LoadHistory is the single entry point: it swaps in the run, raises change
 * notifications for every computed property, rebuilds the quality bar, year histogram and
 * thumbnail strip, refreshes command availability, and renders the run's report.md. Nearly every
 * count and text is computed on read from the current history, so before a run is loaded they fall
 * back to zero or empty text. The library service supplies the destination library's name, layout
 * and default status. Commands open folders through the shell, navigate to History or Library,
 * fill one shared modal dialog, and hand re-verification to the verification coordinator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Markdig;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels;

public class SummaryReportViewModel : BaseViewModel
{
    private readonly IHistoryService _historyService;
    private readonly IDialogService _dialogService;
    private readonly INavigationService _navigationService;
    private readonly ILibraryService _libraryService;
    /// <summary>
    /// Null until LoadHistory runs. Every getter below tolerates null, so the view can bind before
    /// a run is loaded.
    /// </summary>
    private ProcessingHistory? _currentHistory;

    // ===== Legacy tabular view bindings =====

    public string StartTimeFormatted => _currentHistory?.StartTime.ToString("MM/dd/yyyy HH:mm:ss") ?? string.Empty;
    public string EndTimeFormatted => _currentHistory?.EndTime.ToString("MM/dd/yyyy HH:mm:ss") ?? string.Empty;
    public string DurationFormatted
    {
        get
        {
            if (_currentHistory == null) return string.Empty;
            var duration = _currentHistory.EndTime - _currentHistory.StartTime;
            // Built from the Hours, Minutes and Seconds components of the difference, each
            // zero-padded to two digits, for example 00:03:07.
            return $"{duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
        }
    }
    public string SourceDirectory => _currentHistory?.SourceDirectory ?? string.Empty;
    public string DestinationDirectory => _currentHistory?.DestinationDirectory ?? string.Empty;
    public bool IsMobileSource => _currentHistory?.IsMobileSource ?? false;
    public string MobileDeviceName => _currentHistory?.MobileDeviceName ?? string.Empty;
    /// <summary>
    /// A mobile import shows the device name; a folder import shows the source path.
    /// </summary>
    public string SourceDisplayText => _currentHistory?.IsMobileSource == true
        ? _currentHistory.MobileDeviceName ?? string.Empty
        : _currentHistory?.SourceDirectory ?? string.Empty;

    /// <summary>
    /// Counts both outcomes that were attempted: 40 processed files plus 2 error files gives 42.
    /// </summary>
    public int TotalProcessed => (_currentHistory?.ProcessedFiles?.Count ?? 0) + (_currentHistory?.ErrorFiles?.Count ?? 0);

    public int TotalPhotosInRun => _currentHistory?.TotalPhotosInRun ?? 0;
    public int TotalVideosInRun => _currentHistory?.TotalVideosInRun ?? 0;
    public int TotalMediaInRun => TotalPhotosInRun + TotalVideosInRun;
    public int SuccessfulFiles => _currentHistory?.ProcessedFiles?.Count ?? 0;
    public int DuplicateCount
    {
        get
        {
            // Count both types of duplicates:
            // 1. Destination duplicates (from history.DuplicateCount) - files skipped because destination has same filename
            // 2. Source duplicates (from history.SourceDuplicateCount) - duplicate files within the source directory
            var organized = _currentHistory?.OrganizedFiles;
            // When per-file outcomes exist they take priority. Only when the list is null or empty
            // are the two aggregates summed, for example 3 destination duplicates plus 2 source
            // duplicates gives 5.
            if (organized != null && organized.Count > 0)
            {
                // Per-file outcomes are available; count those instead of the aggregates.
                return organized.Count(f => f.IsDuplicate);
            }
            return (_currentHistory?.DuplicateCount ?? 0) + (_currentHistory?.SourceDuplicateCount ?? 0);
        }
    }
    public int ErrorFiles => _currentHistory?.ErrorFiles?.Count ?? 0;
    public double SuccessRate => _currentHistory?.SuccessRate ?? 0;
    /// <summary>
    /// F0 rounds to a whole percent, so 87.6 shows as "88%"; no history shows "0%".
    /// </summary>
    public string SuccessRateFormatted => $"{_currentHistory?.SuccessRate ?? 0:F0}%";
    public string YearRange => _currentHistory?.YearRange ?? "N/A";

    // ===== Report-view state =====

    public string DurationShort
    {
        get
        {
            // Negative values are clamped to 0. Examples: 0.4 s rounds to 0 but is raised to 1
            // second; 125 s gives 2 minutes 5 seconds; 3725 s gives 1 hour 2 minutes, with the
            // leftover seconds dropped.
            var d = Math.Max(0, _currentHistory?.ProcessingTimeSeconds ?? 0);
            if (d < 60) return string.Format(Loc.RepDurationSecondsFormat, Math.Max(1, (int)Math.Round(d)));
            if (d < 3600) return string.Format(Loc.RepDurationMinutesFormat, (int)(d / 60), (int)(d % 60));
            return string.Format(Loc.RepDurationHoursFormat, (int)(d / 3600), (int)((d % 3600) / 60));
        }
    }

    /// <summary>Files successfully organized — the OrganizedFiles minus duplicates.</summary>
    public int ClassifiedCount
    {
        get
        {
            if (_currentHistory == null) return 0;
            var organized = _currentHistory.OrganizedFiles;
            if (organized != null && organized.Count > 0)
                return organized.Count(f => !f.IsDuplicate);
            // Aggregate fallback, clamped at zero: 10 successful files and 12 duplicates gives 0,
            // not -2.
            return Math.Max(0, SuccessfulFiles - DuplicateCount);
        }
    }

    /// <summary>
    /// Depends on TotalMediaInRun and DurationShort, so LoadHistory must notify it along with them.
    /// </summary>
    public string DoneSubText => string.Format(Loc.RepDoneSubFormat, TotalMediaInRun, DurationShort);

    /// <summary>Name of the destination library, or the destination folder's display name when it has none.</summary>
    public string LibraryName
    {
        get
        {
            if (_currentHistory == null) return string.Empty;
            var lib = _libraryService.FindByPath(DestinationDirectory)?.Name;
            // When the service finds no library for the path, or the library has an empty name,
            // the folder's display name is used.
            return string.IsNullOrEmpty(lib) ? LibraryPickerItemViewModel.GetDisplayName(DestinationDirectory) : lib;
        }
    }

    /// <summary>Default-library badge, with the auto marker when the default library is automatic.</summary>
    public string LibraryBadgeText =>
        IsDefaultLibraryAuto
            ? $"{Loc.LibDefault} · {Loc.LibAuto}"
            : Loc.LibDefault;

    /// <summary>True when the destination is the configured default library.</summary>
    public bool IsDefaultLibrary
    {
        get
        {
            var primary = _libraryService.DefaultLibrary;
            // Trailing slashes and backslashes are trimmed and case is ignored, so a default of
            // "D:\Photos\" matches a destination of "d:\photos".
            return primary != null &&
                   string.Equals(primary.DirectoryPath.TrimEnd('\\', '/'),
                                 DestinationDirectory.TrimEnd('\\', '/'),
                                 StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Both conditions are required, so the auto marker never appears on a library that is not the
    /// default.
    /// </summary>
    public bool IsDefaultLibraryAuto => IsDefaultLibrary && _libraryService.IsDefaultAuto;

    /// <summary>A Pool library is not sorted by date, so the mode text says so.</summary>
    public string SortedModeText => IsPoolLibrary ? Loc.RepSortedPool : Loc.RepSortedByDate;

    /// <summary>The destination library uses the Pool layout.</summary>
    public bool IsPoolLibrary
    {
        get
        {
            var library = _libraryService.FindByPath(DestinationDirectory);
            // An unknown destination counts as not Pool, so the sorted-by-date text and the
            // example breadcrumb apply.
            return library != null && library.Layout == LibraryLayout.Pool;
        }
    }

    /// <summary>One concrete placement as a <c>library</c> › dated-folder breadcrumb, taken from a real classified file
    /// (never a duplicate). Empty when there is no such file, the library uses the Pool layout, or the destination
    /// yields no folder description.</summary>
    public string SortedExampleText
    {
        get
        {
            if (_currentHistory == null || IsPoolLibrary) return string.Empty;
            // Takes the first non-duplicate entry in list order, so the example always describes a
            // file that was actually placed.
            var representative = _currentHistory.OrganizedFiles?.FirstOrDefault(f => !f.IsDuplicate);
            if (representative == null) return string.Empty;
            // DescribeDestination returns a pair; only its first part, the folder description, is
            // used here. RebuildYearBars uses the second part, the year.
            var destination = SyncFeedItemViewModel.DescribeDestination(representative.DestinationFolder, representative.DateTaken, DestinationDirectory).Item1;
            return destination.Length == 0 ? string.Empty : $"{LibraryName} › {destination}";
        }
    }

    public bool HasSortedExample => SortedExampleText.Length > 0;

    /// <summary>The chronology card's per-year bars, oldest first, one per distinct year among non-duplicate classified files
    /// whose destination yields a year; empty when none qualify. Rebuilt whenever <see cref="LoadHistory"/> runs.</summary>
    public ObservableCollection<YearBarItemViewModel> YearBars { get; } = new();
    /// <summary>
    /// A plain getter over the collection, so RebuildYearBars raises this notification itself on
    /// every exit path.
    /// </summary>
    public bool HasYearBars => YearBars.Count > 0;

    // The import-quality strip: three proportional parts in one aligned bar.
    public GridLength SegSortedWidth { get; private set; } = new(1, GridUnitType.Star);
    /// <summary>
    /// Star widths are relative weights; the three properties have private setters and are replaced
    /// only by RebuildSegments, which raises their notifications.
    /// </summary>
    public GridLength SegDupesWidth { get; private set; } = new(0, GridUnitType.Star);
    public GridLength SegErrorsWidth { get; private set; } = new(0, GridUnitType.Star);

    /// <summary>The review card shows only when there's something to review.</summary>
    public bool HasReviewItems => HasDupes || HasErrors;

    public bool HasDupes => DuplicateCount > 0;
    public string DupesCountText => string.Format(Loc.RepDupesCountFormat, DuplicateCount);

    /// <summary>
    /// Sums two separate lists, FailedFiles and ErrorFiles, so the review card shows when either
    /// one has entries.
    /// </summary>
    public bool HasErrors => FailedCount + ErrorFiles > 0;
    public int FailedCount => _currentHistory?.FailedFiles?.Count ?? 0;
    /// <summary>
    /// The singular format is chosen only when the combined total is exactly 1.
    /// </summary>
    public string ErrorsCountText => string.Format(FailedCount + ErrorFiles == 1 ? Loc.RepErrOneFormat : Loc.RepErrManyFormat, FailedCount + ErrorFiles);
    /// <summary>
    /// Only FailedFiles supplies a name, so a run with only ErrorFiles shows no description and
    /// leaves the reveal command disabled.
    /// </summary>
    public string FirstErrorName => _currentHistory?.FailedFiles is { Count: > 0 } fails ? Path.GetFileName(fails[0].FilePath) : string.Empty;
    public string ErrorDescText => FirstErrorName.Length > 0 ? string.Format(Loc.RepErrDescFormat, FirstErrorName) : string.Empty;
    public bool HasErrorPath => FirstErrorName.Length > 0;

    /// <summary>Library thumbnails shown by the card's strip — bounded so a large import never loads hundreds of images at once.</summary>
    private const int MaxLibraryThumbs = 5;
    /// <summary>
    /// Filled by RebuildLibraryThumbs with up to MaxLibraryThumbs image items plus, when needed,
    /// one trailing count item.
    /// </summary>
    public ObservableCollection<ReportThumbnailViewModel> LibraryThumbs { get; } = new();

    // ===== Side-panel / dialog state =====

    /// <summary>The run's <c>report.md</c> rendered to HTML (Markdig).</summary>
    public string ReportHtml
    {
        get => _reportHtml;
        set => SetProperty(ref _reportHtml, value);
    }
    private string _reportHtml = string.Empty;

    /// <summary>The run's markdown report as read from disk; the view renders it.</summary>
    public string ReportMarkdown
    {
        get => _reportMarkdown;
        private set => SetProperty(ref _reportMarkdown, value);
    }
    private string _reportMarkdown = string.Empty;

    /// <summary>True once a run is loaded; before that the page shows its empty state.</summary>
    public bool HasHistory => _currentHistory != null;

    /// <summary>True when the run's markdown report was found and rendered.</summary>
    public bool HasReport
    {
        get => _hasReport;
        set => SetProperty(ref _hasReport, value);
    }
    private bool _hasReport;

    /// <summary>Shows the modal dialog for duplicates / errors lists.</summary>
    public bool IsDialogVisible
    {
        get => _isDialogVisible;
        set => SetProperty(ref _isDialogVisible, value);
    }
    private bool _isDialogVisible;

    public string DialogMessage
    {
        get => _dialogMessage;
        set => SetProperty(ref _dialogMessage, value);
    }
    private string _dialogMessage = string.Empty;

    public string DialogTitle
    {
        get => _dialogTitle;
        set => SetProperty(ref _dialogTitle, value);
    }
    private string _dialogTitle = string.Empty;

    /// <summary>
    /// Shared by ShowDialog and ShowDuplicates, each of which clears it before showing the dialog.
    /// </summary>
    public ObservableCollection<string> DialogItems { get; } = new();

    public IRelayCommand OpenSourceCommand { get; }
    public IRelayCommand OpenDestinationCommand { get; }
    public ICommand NavigateToHistoryCommand { get; }
    public ICommand NavigateToOrganizeCommand { get; }
    public ICommand CloseDialogCommand { get; }
    public ICommand ViewPhotosCommand { get; }
    public ICommand ShowDuplicatesCommand { get; }
    public ICommand RevealErrorFileCommand { get; }
    public ICommand OpenDetailedReportCommand { get; }
    public ImportVerificationCoordinator Verification { get; }
    /// <summary>
    /// Enabled by CanVerifyImport; LoadHistory re-queries it when a new run arrives.
    /// </summary>
    public IRelayCommand OpenVerificationCommand { get; }
    /// <summary>Re-verifying needs a destination and a source — either a mobile device or a source folder.</summary>
    public bool CanVerifyImport => DestinationDirectory.Length > 0 && (IsMobileSource || SourceDirectory.Length > 0);

    private void OpenVerification()
    {
        // Repeats the CanExecute check, so a direct call with no destination or source does
        // nothing.
        if (!CanVerifyImport) return;
        // The mobile flag is passed along so the session can treat SourceDirectory accordingly
        // when the source was a device.
        Verification.BeginSession(SourceDirectory, DestinationDirectory, IsMobileSource);
    }

    public SummaryReportViewModel(IHistoryService historyService, IDialogService dialogService,
        INavigationService navigationService, ILibraryService libraryService,
        ImportVerificationCoordinator verificationCoordinator)
    {
        _historyService = historyService;
        _dialogService = dialogService;
        _navigationService = navigationService;
        _libraryService = libraryService;
        Verification = verificationCoordinator;

        // These CanExecute predicates read the current history, which is empty at construction.
        // The commands stay disabled until LoadHistory calls NotifyCanExecuteChanged.
        OpenSourceCommand = new RelayCommand(OpenSource, () => !string.IsNullOrEmpty(SourceDirectory));
        OpenDestinationCommand = new RelayCommand(OpenDestination, () => !string.IsNullOrEmpty(DestinationDirectory));
        // Navigation is by route name here, while ViewPhotos navigates by view-model type.
        NavigateToHistoryCommand = new RelayCommand(() => _navigationService.NavigateTo("History"));
        NavigateToOrganizeCommand = new RelayCommand(() => _navigationService.NavigateTo("Organize"));
        // Opening the page with no run loaded and none handed over shows the newest run.
        _navigationService.NavigationRequested += viewName =>
        {
            if (viewName == "Report" && _currentHistory == null && _navigationService.GetReportParams() == null)
                LoadLatestHistory();
        };
        CloseDialogCommand = new RelayCommand(() => IsDialogVisible = false);
        ViewPhotosCommand = new RelayCommand(ViewPhotos, () => !string.IsNullOrEmpty(DestinationDirectory));
        ShowDuplicatesCommand = new RelayCommand(ShowDuplicates);
        RevealErrorFileCommand = new RelayCommand(RevealErrorFile, () => HasErrorPath);
        OpenDetailedReportCommand = new RelayCommand(OpenDetailedReport);
        OpenVerificationCommand = new RelayCommand(OpenVerification, () => CanVerifyImport);
    }

    public void LoadHistory(ProcessingHistory history)
    {
        // Must be assigned before any notification, because every computed getter reads it when
        // the view re-queries.
        _currentHistory = history;
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(StartTimeFormatted));
        OnPropertyChanged(nameof(EndTimeFormatted));
        OnPropertyChanged(nameof(DurationFormatted));
        OnPropertyChanged(nameof(DurationShort));
        OnPropertyChanged(nameof(SourceDirectory));
        OnPropertyChanged(nameof(DestinationDirectory));
        OnPropertyChanged(nameof(IsMobileSource));
        OnPropertyChanged(nameof(CanVerifyImport));
        OnPropertyChanged(nameof(MobileDeviceName));
        OnPropertyChanged(nameof(SourceDisplayText));
        OnPropertyChanged(nameof(TotalProcessed));
        OnPropertyChanged(nameof(TotalPhotosInRun));
        OnPropertyChanged(nameof(TotalVideosInRun));
        OnPropertyChanged(nameof(TotalMediaInRun));
        OnPropertyChanged(nameof(SuccessfulFiles));
        OnPropertyChanged(nameof(DuplicateCount));
        OnPropertyChanged(nameof(ErrorFiles));
        OnPropertyChanged(nameof(SuccessRate));
        OnPropertyChanged(nameof(SuccessRateFormatted));
        OnPropertyChanged(nameof(YearRange));
        // ClassifiedCount, DoneSubText and the library texts derive from values above, so they are
        // notified after the values they depend on.
        OnPropertyChanged(nameof(ClassifiedCount));
        OnPropertyChanged(nameof(DoneSubText));
        OnPropertyChanged(nameof(LibraryName));
        OnPropertyChanged(nameof(LibraryBadgeText));
        OnPropertyChanged(nameof(IsDefaultLibrary));
        OnPropertyChanged(nameof(IsDefaultLibraryAuto));
        OnPropertyChanged(nameof(IsPoolLibrary));
        OnPropertyChanged(nameof(SortedModeText));
        OnPropertyChanged(nameof(SortedExampleText));
        OnPropertyChanged(nameof(HasSortedExample));
        OnPropertyChanged(nameof(HasDupes));
        OnPropertyChanged(nameof(HasReviewItems));
        OnPropertyChanged(nameof(DupesCountText));
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(FailedCount));
        OnPropertyChanged(nameof(ErrorsCountText));
        OnPropertyChanged(nameof(FirstErrorName));
        OnPropertyChanged(nameof(ErrorDescText));
        OnPropertyChanged(nameof(HasErrorPath));
        // The rebuilds run after the history swap because each one reads ClassifiedCount,
        // DuplicateCount or OrganizedFiles from the new run.
        RebuildSegments();
        RebuildYearBars();
        RebuildLibraryThumbs();
        // Without these calls the buttons would keep the enabled state computed for the previous
        // run, or for no run at all.
        OpenSourceCommand.NotifyCanExecuteChanged();
        OpenDestinationCommand.NotifyCanExecuteChanged();
        OpenVerificationCommand.NotifyCanExecuteChanged();
        ((RelayCommand)ViewPhotosCommand).NotifyCanExecuteChanged();
        ((RelayCommand)RevealErrorFileCommand).NotifyCanExecuteChanged();
        // Runs last and catches its own exceptions, so a missing or unreadable report never blocks
        // the summary from showing.
        LoadReportMarkdown(history);
    }

    private void RebuildSegments()
    {
        // total decides only whether the bar has any content; the star weights themselves are the
        // raw counts.
        int total = ClassifiedCount + DuplicateCount + ErrorFiles;
        // With 8 classified, 1 duplicate and 1 error, the weights are 8:1:1, giving 80%, 10% and
        // 10%. With all three at zero, the sorted segment gets weight 1 so the bar is still
        // filled.
        SegSortedWidth = new GridLength(total > 0 ? ClassifiedCount : 1, GridUnitType.Star);
        SegDupesWidth = new GridLength(DuplicateCount, GridUnitType.Star);
        SegErrorsWidth = new GridLength(ErrorFiles, GridUnitType.Star);
        OnPropertyChanged(nameof(SegSortedWidth));
        OnPropertyChanged(nameof(SegDupesWidth));
        OnPropertyChanged(nameof(SegErrorsWidth));
    }

    /// <summary>Rebuilds the chronology card's per-year histogram from this run's
    /// <see cref="ProcessingHistory.OrganizedFiles"/>: non-duplicate files are counted per year taken from their
    /// destination folder.</summary>
    private void RebuildYearBars()
    {
        YearBars.Clear();
        // Materialised into a list so the Count check and the loop walk the same snapshot.
        var organized = _currentHistory?.OrganizedFiles?.Where(f => !f.IsDuplicate).ToList();
        // Covers both a missing history and a run with no non-duplicate files; the collection was
        // already cleared above, so the card hides.
        if (organized is not { Count: > 0 })
        {
            OnPropertyChanged(nameof(HasYearBars));
            return;
        }

        var counts = new Dictionary<int, int>();
        foreach (var file in organized)
        {
            // The year comes from the file's destination folder, via the same extraction the sync feed uses.
            var year = SyncFeedItemViewModel.DescribeDestination(file.DestinationFolder, file.DateTaken, DestinationDirectory).Item2;
            // Files whose destination yields no year are skipped instead of being grouped under a
            // placeholder year.
            if (year is not { } y) continue;
            counts[y] = counts.TryGetValue(y, out var existing) ? existing + 1 : 1;
        }
        // Possible when no file produced a year; the collection stays empty and HasYearBars
        // becomes false.
        if (counts.Count == 0)
        {
            OnPropertyChanged(nameof(HasYearBars));
            return;
        }

        // Every bar receives the same largest count. For counts {2021: 3, 2019: 5}, the bars are
        // added as 2019 with 5 and then 2021 with 3, each given 5 as the maximum.
        var maxCount = counts.Values.Max();
        foreach (var year in counts.Keys.OrderBy(y => y))
            YearBars.Add(new YearBarItemViewModel(year.ToString(), year, counts[year], maxCount));
        OnPropertyChanged(nameof(HasYearBars));
    }

    /// <summary>Populates the library image strip with up to <see cref="MaxLibraryThumbs"/> thumbnails of this run's
    /// non-duplicate files that exist at their destination (thumbnails load asynchronously). When more files were
    /// classified than the strip shows, a trailing count item covers the rest.</summary>
    private void RebuildLibraryThumbs()
    {
        // Cleared first, so a run with no history leaves the strip empty instead of showing the
        // previous run's images.
        LibraryThumbs.Clear();
        if (_currentHistory == null) return;
        // The path is rebuilt as the destination folder plus the source file name. Files missing
        // from disk are filtered out before Take, so absent files never use up a slot.
        var paths = _currentHistory.OrganizedFiles
            ?.Where(f => !f.IsDuplicate)
            .Select(f => Path.Combine(f.DestinationFolder, Path.GetFileName(f.SourcePath)))
            .Where(File.Exists)
            .Take(MaxLibraryThumbs)
            .ToList() ?? new List<string>();
        foreach (var path in paths)
        {
            var item = new ReportThumbnailViewModel(path);
            LibraryThumbs.Add(item);
            // Deliberately not awaited; each item loads its image on its own while the strip is
            // already visible.
            _ = item.LoadThumbnailAsync();
        }
        // "How many more" is counted from the classified total, not the strip's own count.
        var moreCount = ClassifiedCount - paths.Count;
        if (moreCount > 0)
            LibraryThumbs.Add(new ReportThumbnailViewModel(moreCount));
    }

    /// <summary>Shows the modal dialog with a plain message and no list items.</summary>
    public void ShowDialog(string message, object? attachments)
    {
        // Title and list are cleared so nothing from a previous duplicates listing remains; the
        // attachments argument is not read.
        DialogTitle = string.Empty;
        DialogItems.Clear();
        DialogMessage = message;
        IsDialogVisible = true;
    }

    /// <summary>Fills and shows the dialog with the duplicated source files.</summary>
    private void ShowDuplicates()
    {
        DialogTitle = Loc.RepDupesListTitle;
        DialogMessage = string.Empty;
        DialogItems.Clear();
        // Lists only per-file duplicates. A run recorded with aggregate counts alone shows the "no
        // duplicates" message even when DuplicateCount is above zero.
        foreach (var f in _currentHistory?.OrganizedFiles?
                     .Where(f => f.IsDuplicate)
                     .Select(f => f.SourcePath) ?? Enumerable.Empty<string>())
            DialogItems.Add(f);
        if (DialogItems.Count == 0)
            DialogMessage = Loc.RepNoDupes;
        IsDialogVisible = true;
    }

    /// <summary>Reveals the first failed file in the OS file manager.</summary>
    private void RevealErrorFile()
    {
        // Uses the same first failed file that FirstErrorName reports; an empty or missing path
        // does nothing.
        var first = _currentHistory?.FailedFiles?.FirstOrDefault()?.FilePath;
        if (string.IsNullOrEmpty(first)) return;
        try
        {
            // On Windows, when the file itself still exists, Explorer is asked to select it. The
            // path is quoted so spaces survive argument parsing.
            if (OperatingSystem.IsWindows() && File.Exists(first))
            {
                ShellCommands.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{first}\"", UseShellExecute = true });
                return;
            }
            // Elsewhere, or when the file is gone, the containing folder is opened instead,
            // provided it still exists.
            var dir = Path.GetDirectoryName(first);
            if (dir != null && Directory.Exists(dir))
                ShellCommands.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch { /* unsupported shell; ignore */ }
    }

    /// <summary>Opens the run's markdown report, or the destination folder when it is missing.</summary>
    private void OpenDetailedReport()
    {
        if (_currentHistory == null) return;
        // Must match the path built in LoadReportMarkdown: a ".PhotoCleaner" folder in the
        // destination, then a subfolder named from StartTime in yyyyMMdd_HHmmss form, then
        // report.md.
        var reportPath = FindReportPath(_currentHistory);
        try
        {
            // Falls back to opening the destination folder, which itself does nothing when that
            // folder does not exist.
            if (reportPath != null)
                ShellCommands.Start(new ProcessStartInfo { FileName = reportPath, UseShellExecute = true });
            else OpenDestination();
        }
        catch { /* unsupported shell; ignore */ }
    }

    /// <summary>Opens the Library route and pre-selects this run's destination library.</summary>
    private void ViewPhotos()
    {
        // Copied to a local before navigating, so the callback selects the destination of this run
        // rather than whatever is loaded when the callback executes.
        var destination = DestinationDirectory;
        _navigationService.NavigateTo<LibraryViewModel>(vm =>
        {
            // The type check guards the callback's argument before casting it for the
            // pre-selection.
            if (vm is LibraryViewModel lib) lib.SelectLibraryByPath(destination);
        });
    }

    /// <summary>Loads the run's on-disk report.md and renders it to HTML.</summary>
    private void LoadReportMarkdown(ProcessingHistory history)
    {
        try
        {
            var reportPath = FindReportPath(history);
            if (reportPath != null)
            {
                var markdown = File.ReadAllText(reportPath);
                // HasReport is set only after a successful read and render, so any exception
                // leaves it false through the catch.
                ReportHtml = Markdown.ToHtml(markdown);
                ReportMarkdown = markdown;
                HasReport = true;
            }
            else
            {
                ReportMarkdown = string.Empty;
                HasReport = false;
            }
        }
        catch
        {
            ReportMarkdown = string.Empty;
            HasReport = false;
        }
    }

    /// <summary>
    /// The run's markdown report: the summary the run recorded, else the one in the library's run
    /// folder (.pixfolia/yyyyMMdd_HHmmss/summary.md), else an older run's
    /// .PhotoCleaner/yyyyMMdd_HHmmss/report.md; null when none exists.
    /// </summary>
    internal static string? FindReportPath(ProcessingHistory history)
    {
        var destination = history.DestinationDirectory ?? string.Empty;
        var stamp = history.StartTime.ToString("yyyyMMdd_HHmmss");
        var candidates = new[]
        {
            history.SummaryMarkdownPath,
            destination.Length > 0 ? Path.Combine(destination, ".pixfolia", stamp, "summary.md") : string.Empty,
            destination.Length > 0 ? Path.Combine(destination, ".PhotoCleaner", stamp, "report.md") : string.Empty,
        };
        return candidates.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
    }

    /// <summary>Loads the newest recorded run, when there is one.</summary>
    private void LoadLatestHistory()
    {
        try
        {
            var latest = _historyService.GetHistories(0, 1).FirstOrDefault();
            if (latest != null)
                LoadHistory(latest);
        }
        catch
        {
            // An unreadable history store leaves the empty state.
        }
    }

    private void OpenSource()
    {
        // The folder may have moved or been removed since the run; the shell is called only if it
        // still exists, and otherwise nothing happens.
        if (Directory.Exists(SourceDirectory))
            ShellCommands.Start(new ProcessStartInfo { FileName = SourceDirectory, UseShellExecute = true });
    }

    private void OpenDestination()
    {
        // Also used as the fallback of OpenDetailedReport, so its existence check covers both
        // callers.
        if (Directory.Exists(DestinationDirectory))
            ShellCommands.Start(new ProcessStartInfo { FileName = DestinationDirectory, UseShellExecute = true });
    }
}
