/*
 * Runs the import screen. The user picks a source folder, by typing, browsing, choosing a recent
 * entry or using a library picker, and a target library. ProcessPhotosAsync then checks the paths,
 * asks for the media filter and duplicate handling, and runs the clean processor on a worker
 * thread. Progress events are posted to the UI thread, where HandleProgressChanged drives the
 * phase rings and UpdateSyncState feeds the step tracker, byte counters, live feed and year bars;
 * a half-second timer recomputes elapsed time, rate, speed and ETA. Directory choices are written
 * into the directory config service, whose IsConfigValid gates the process button. Completion
 * shows either the stopped summary after a cancel or the summary report.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Services;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// Each instance holds the whole state of one screen; the only state shared between instances is
/// the static _initialDirectoriesApplied flag.
/// </summary>
public class DirectorySelectionViewModel : BaseViewModel
{
    /// <summary>
    /// Step size for engagement milestones: totals are rounded down to a multiple of it, so 12,345
    /// processed photos fall in the 10,000 milestone, and the next call happens only once the total
    /// reaches 15,000.
    /// </summary>
    private const int FREE_THRESHOLD = 5000;
    /// <summary>
    /// Static, so the last run's source directory is applied once per process even if this view
    /// model is created again.
    /// </summary>
    private static bool _initialDirectoriesApplied;
    private readonly IDialogService _dialogService;
    private readonly INavigationService _navigationService;
    private readonly IDirectoryConfigService _directoryConfigService;
    private readonly IHistoryService _historyService;
    private readonly IFileWatcherService _fileWatcherService;
    private readonly ICleanProcessor _cleanProcessor;
    private readonly IMediaImportService _mediaImportService;
    private readonly IStatisticsService _statisticsService;
    private readonly IEngagementApiService _engagementApiService;
    private readonly ILibraryService _libraryService;
    /// <summary>
    /// Token source for the current run. It is created just before RunAsync, cancelled only by
    /// CancelProcess, and disposed and cleared by ResetProcessingState.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private string _inputDirectory = string.Empty;
    /// <summary>
    /// Unfiltered picker lists, rebuilt by RebuildLibraryOptions; the visible LibraryOptions and
    /// SourceLibraryOptions are refilled from them on each filter change. There are two lists
    /// because each item carries its own pick callback and its own IsSelected flag.
    /// </summary>
    private readonly List<LibraryPickerItemViewModel> _allLibraryOptions = new();
    private readonly List<LibraryPickerItemViewModel> _allSourceLibraryOptions = new();
    private string _libraryFilterText = string.Empty;
    private string _sourceLibraryFilterText = string.Empty;
    private string _outputDirectory = string.Empty;
    private string? _selectedRecentInput;
    public ObservableCollection<string> RecentInputDirectories { get; } =
        new ObservableCollection<string>();

    private bool _isProcessButtonEnabled;
    private bool _isProcessing;
    private string _progressText = string.Empty;
    private double _progressValue;
    private double _phase1Progress;
    private bool _phase1Indeterminate;
    private double _phase2Progress;
    private double _phase3Progress;
    private bool _phase3Indeterminate;
    private bool _phase1Completed;
    private bool _phase2Completed;
    private bool _phase3Completed;
    private bool _isInputEnabled = true;
    private bool _isProcessVisible = true;
    private bool _isCancelVisible;
    private bool _isPauseVisible;
    private bool _isResumeVisible;
    /// <summary>
    /// High-water marks of the three phase rings, kept between progress events and zeroed at the
    /// start of each run.
    /// </summary>
    private double _maxPhase1Progress;
    private double _maxPhase2Progress;
    private double _maxPhase3Progress;
    /// <summary>
    /// Highest ActualFilesProcessed seen in the current batch, together with its total and the
    /// batch it belongs to; HandleProgressChanged zeroes the first two whenever the batch number
    /// changes.
    /// </summary>
    private int _maxActualFilesProcessed;
    private int _lastActualTotalFiles;
    private int _lastPhase;

    // ── Sync workspace ─────────────────────────────────────────────────────
    private const int FeedMaxItems = 24;
    /// <summary>
    /// Stopwatch of the running import; while it is null, elapsed time reads as zero and
    /// UpdateTiming blanks the ETA, rate and speed texts.
    /// </summary>
    private Stopwatch? _syncWatch;
    private DispatcherTimer? _syncTimer;
    private int _syncStep; // 0 = idle, 1..3 = phases, 4 = done
    private int _syncClassified;
    private int _syncDuplicatesIgnored;
    private int _syncErrorCount;
    private string _syncSourceName = string.Empty;
    private string _syncTargetName = string.Empty;
    private string _syncSourcePath = string.Empty;
    private string _syncTargetPath = string.Empty;
    private string _elapsedText = "00:00";
    private string _syncEtaText = string.Empty;
    private string _syncRateText = string.Empty;
    // Copy throughput and bytes, taken from the ProgressEventArgs.
    private long _syncTotalBytes;
    private long _syncBytesProcessed;
    /// <summary>
    /// Set on the first batch-3 event of a run, together with the elapsed time at that moment, so
    /// copy speed and byte-based ETA count only time spent copying, not scanning or analysing.
    /// </summary>
    private bool _copyPhaseStarted;
    private TimeSpan _copyStartElapsed;
    // Estimated total duration [s] from the measured time per photo; 0 = no estimate available.
    private double _estimatedTotalSeconds;
    private string _syncSpeedText = string.Empty;
    private string _currentFileChipText = string.Empty;
    /// <summary>
    /// Year-to-bar lookup for counting; the same bar instances sit in YearBars in ascending year
    /// order.
    /// </summary>
    private readonly Dictionary<int, YearBarItemViewModel> _yearBarByYear = new();

    public string SyncSourceName { get => _syncSourceName; private set => SetProperty(ref _syncSourceName, value); }
    public string SyncSourcePath { get => _syncSourcePath; private set => SetProperty(ref _syncSourcePath, value); }
    public string SyncTargetName { get => _syncTargetName; private set => SetProperty(ref _syncTargetName, value); }
    public string SyncTargetPath { get => _syncTargetPath; private set => SetProperty(ref _syncTargetPath, value); }
    public string ElapsedText { get => _elapsedText; private set => SetProperty(ref _elapsedText, value); }

    /// <summary>
    /// The ETA, rate and speed setters also raise SyncMetaText, because that joined text is derived
    /// from them and has no backing field.
    /// </summary>
    public string SyncEtaText
    {
        get => _syncEtaText;
        private set { if (SetProperty(ref _syncEtaText, value)) OnPropertyChanged(nameof(SyncMetaText)); }
    }

    public string SyncRateText
    {
        get => _syncRateText;
        private set { if (SetProperty(ref _syncRateText, value)) OnPropertyChanged(nameof(SyncMetaText)); }
    }

    public string SyncSpeedText
    {
        get => _syncSpeedText;
        private set { if (SetProperty(ref _syncSpeedText, value)) OnPropertyChanged(nameof(SyncMetaText)); }
    }

    /// <summary>
    /// Empty until a byte total arrives. For example, 1,572,864 of 3,221,225,472 bytes reads "1.5
    /// MB / 3.0 GB" with the localized unit names.
    /// </summary>
    public string SyncBytesText
    {
        get => _syncTotalBytes > 0 ? $"{FormatSize(_syncBytesProcessed)} / {FormatSize(_syncTotalBytes)}" : string.Empty;
    }

    public bool HasByteStats => _syncTotalBytes > 0;

    /// <summary>ETA and rate of the status bar, joined by " · ".</summary>
    public string SyncMetaText =>
        string.Join(" · ", new[] { SyncEtaText, SyncRateText }.Where(s => s.Length > 0));

    /// <summary>true for the analysis phases (scan/index), false during the file copy.</summary>
    public bool IsAnalysisPhase => _syncStep <= 1;
    /// <summary>
    /// Whole-number percentage; ProgressValue raises this name whenever it changes.
    /// </summary>
    public string PercentText => $"{ProgressValue:F0} %";
    public string CurrentFileChipText { get => _currentFileChipText; private set { if (SetProperty(ref _currentFileChipText, value)) OnPropertyChanged(nameof(HasCurrentFile)); } }
    public bool HasCurrentFile => CurrentFileChipText.Length > 0;
    /// <summary>
    /// Computed values without their own notification; UpdateSyncState and ResetSyncState raise
    /// them by hand. With a total of 250 the suffix is " / 250", and with no total it is empty.
    /// </summary>
    public int SyncProcessedCount => _maxActualFilesProcessed;
    public string SyncTotalSuffix => _lastActualTotalFiles > 0 ? $" / {_lastActualTotalFiles}" : string.Empty;
    public int SyncClassified { get => _syncClassified; private set => SetProperty(ref _syncClassified, value); }
    public int SyncDuplicatesIgnored { get => _syncDuplicatesIgnored; private set => SetProperty(ref _syncDuplicatesIgnored, value); }
    public int SyncErrorCount { get => _syncErrorCount; private set => SetProperty(ref _syncErrorCount, value); }
    public ObservableCollection<SyncFeedItemViewModel> LiveFeed { get; } = new();
    public ObservableCollection<YearBarItemViewModel> YearBars { get; } = new();

    /// <summary>
    /// Derived from one step number. At step 2, Step1Done and Step2Active are true and the other
    /// four are false; at step 4 all three Done flags are true.
    /// </summary>
    public bool Step1Active => _syncStep == 1;
    public bool Step1Done => _syncStep > 1;
    public bool Step2Active => _syncStep == 2;
    public bool Step2Done => _syncStep > 2;
    public bool Step3Active => _syncStep == 3;
    public bool Step3Done => _syncStep > 3;

    /// <summary>
    /// Raises every derived step flag and IsAnalysisPhase, but only when the step number actually
    /// changes.
    /// </summary>
    private int SyncStep
    {
        get => _syncStep;
        set
        {
            if (SetProperty(ref _syncStep, value))
            {
                OnPropertyChanged(nameof(Step1Active));
                OnPropertyChanged(nameof(Step1Done));
                OnPropertyChanged(nameof(Step2Active));
                OnPropertyChanged(nameof(Step2Done));
                OnPropertyChanged(nameof(Step3Active));
                OnPropertyChanged(nameof(Step3Done));
                OnPropertyChanged(nameof(IsAnalysisPhase));
            }
        }
    }

    /// <summary>
    /// Closing the picker clears the filter text, whose setter reapplies the filter, so the picker
    /// reopens showing every library.
    /// </summary>
    public bool IsLibraryPickerOpen
    {
        get => _isLibraryPickerOpen;
        set
        {
            if (SetProperty(ref _isLibraryPickerOpen, value) && !value)
                LibraryFilterText = string.Empty;
        }
    }

    public string LibraryFilterText
    {
        get => _libraryFilterText;
        set { if (SetProperty(ref _libraryFilterText, value)) ApplyLibraryFilter(); }
    }

    /// <summary>
    /// Rebuilds the visible target list from the full list. The needle is trimmed and an empty
    /// needle keeps every item. Otherwise it is a case-insensitive substring match on name or path,
    /// so " vac " matches a library named "Vacation" or one whose path contains "vacations".
    /// IsSelected flags are not touched here.
    /// </summary>
    private void ApplyLibraryFilter()
    {
        LibraryOptions.Clear();
        var needle = LibraryFilterText.Trim();
        foreach (var item in _allLibraryOptions)
        {
            if (needle.Length == 0 || item.DisplayName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                item.Path.Contains(needle, StringComparison.OrdinalIgnoreCase))
                LibraryOptions.Add(item);
        }
    }

    /// <summary>
    /// Same filtering as ApplyLibraryFilter, applied to the source picker's full list.
    /// </summary>
    private void ApplySourceLibraryFilter()
    {
        SourceLibraryOptions.Clear();
        var needle = SourceLibraryFilterText.Trim();
        foreach (var item in _allSourceLibraryOptions)
        {
            if (needle.Length == 0 || item.DisplayName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                item.Path.Contains(needle, StringComparison.OrdinalIgnoreCase))
                SourceLibraryOptions.Add(item);
        }
    }

    /// <summary>
    /// A null or unchanged value returns without touching InputDirectory. Otherwise the library
    /// path is copied into InputDirectory while _applyingSourceLibraryInput is set, so the
    /// InputDirectory setter does not run SyncSourceLibrarySelection and re-enter this setter. The
    /// finally block clears the flag even if the assignment throws.
    /// </summary>
    public LibraryPickerItemViewModel? SelectedSourceLibrary
    {
        get => _selectedSourceLibrary;
        set
        {
            if (!SetProperty(ref _selectedSourceLibrary, value) || value == null)
                return;

            _applyingSourceLibraryInput = true;
            try { InputDirectory = value.Path; }
            finally { _applyingSourceLibraryInput = false; }

            UpdateSourceLibrarySelectionStates();
        }
    }

    public string SourceLibraryFilterText
    {
        get => _sourceLibraryFilterText;
        set { if (SetProperty(ref _sourceLibraryFilterText, value)) ApplySourceLibraryFilter(); }
    }

    public bool IsSourceLibraryPickerOpen
    {
        get => _isSourceLibraryPickerOpen;
        set
        {
            if (SetProperty(ref _isSourceLibraryPickerOpen, value) && !value)
                SourceLibraryFilterText = string.Empty;
        }
    }

    /// <summary>Display name of the selected source library for the trigger in the primary (input) section.</summary>
    public string SourceLibraryDisplayName => SelectedSourceLibrary?.DisplayName ?? Loc.OrgSourceLibrary;

    /// <summary>Absolute path of the selected source library.</summary>
    public string SourceLibraryDisplayPath => SelectedSourceLibrary?.Path ?? string.Empty;

    /// <summary>True when the selected source library is the current default library.</summary>
    public bool IsSourceLibraryDefault => SelectedSourceLibrary?.IsDefault ?? false;

    /// <summary>Badge for the primary (input) picker's default indicator.</summary>
    public string SourceLibraryDefaultBadgeText => SelectedSourceLibrary?.BadgeText ?? string.Empty;

    /// <summary>Primary display name for the selected target library.</summary>
    public string OutputDisplayName
    {
        // An empty or whitespace target shows the "empty" text. A registered library with a
        // non-empty name shows that name; anything else falls back to a name derived from the path
        // by LibraryPickerItemViewModel.GetDisplayName.
        get
        {
            if (string.IsNullOrWhiteSpace(OutputDirectory)) return Loc.LibEmpty;
            var entry = _libraryService.FindByPath(OutputDirectory);
            return !string.IsNullOrEmpty(entry?.Name) ? entry.Name : LibraryPickerItemViewModel.GetDisplayName(OutputDirectory);
        }
    }

    /// <summary>True when the Auto flag is on and OutputDirectory resolves to the default library.</summary>
    public bool IsOutputDefaultAuto => _libraryService.IsDefaultAuto &&
        _libraryService.DefaultLibrary != null &&
        string.Equals(_libraryService.DefaultLibrary.DirectoryPath, OutputDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when OutputDirectory resolves to the current default library (auto-follow OR literal).</summary>
    public bool IsOutputDefault => _libraryService.DefaultLibrary != null && string.Equals(
        _libraryService.DefaultLibrary.DirectoryPath, OutputDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>Badge string identical to the per-item chip in LibraryPickerItemViewModel.BadgeText, for the target section trigger.</summary>
    public string DefaultBadgeText => !IsOutputDefaultAuto ? Loc.LibDefault : Loc.LibDefault + " · " + Loc.LibAuto;
    public string NewDirectoryText { get => _newDirectoryText; set => SetProperty(ref _newDirectoryText, value); }

    /// <summary>
    /// One flag backs the radio pair NewLibraryPool and NewLibraryByDate; changing it raises both
    /// names so the two radios stay opposite.
    /// </summary>
    private bool _newLibraryPool;
    public bool NewLibraryPool
    {
        get => _newLibraryPool;
        set { if (SetProperty(ref _newLibraryPool, value)) OnPropertyChanged(nameof(NewLibraryByDate)); }
    }

    /// <summary>
    /// Setting this to false is ignored and setting it to true clears the pool flag, so only the
    /// checked radio ever changes state.
    /// </summary>
    public bool NewLibraryByDate
    {
        get => !_newLibraryPool;
        set { if (value) NewLibraryPool = false; }
    }

    /// <summary>
    /// Layout handed to AddOrGet when a typed or browsed folder becomes a new library; it does not
    /// affect libraries that already exist.
    /// </summary>
    private LibraryLayout NewLibraryLayout => _newLibraryPool ? LibraryLayout.Pool : LibraryLayout.ByDate;
    public ICommand ToggleLibraryPickerCommand { get; }
    public ICommand ToggleSourceLibraryPickerCommand { get; }
    public ICommand ManageLibrariesCommand { get; }
    public ICommand SubmitNewDirectoryCommand { get; }

    // ConfirmDialog overlay state (output target)
    public bool IsConfirmDialogVisible { get => _isConfirmDialogVisible; set => SetProperty(ref _isConfirmDialogVisible, value); }
    public bool IsConfirmDialogFirstUse { get => _isConfirmDialogFirstUse; set => SetProperty(ref _isConfirmDialogFirstUse, value); }
    public string ConfirmChosenName { get => _confirmChosenName; set { if (SetProperty(ref _confirmChosenName, value)) OnPropertyChanged(nameof(ConfirmChangeMessage)); } }
    public string ConfirmChosenPath { get => _confirmChosenPath; set => SetProperty(ref _confirmChosenPath, value); }
    public string ConfirmCurrentName { get => _confirmCurrentName; set => SetProperty(ref _confirmCurrentName, value); }
    public string ConfirmCurrentPath { get => _confirmCurrentPath; set => SetProperty(ref _confirmCurrentPath, value); }
    public bool ConfirmDontAskAgain { get => _confirmDontAskAgain; set => SetProperty(ref _confirmDontAskAgain, value); }
    public string ConfirmChangeMessage => string.Format(Loc.LibChangeDefaultMessageFormat, ConfirmChosenName);

    public ICommand ConfirmYesCommand { get; }
    public ICommand ConfirmNoCommand { get; }

    // Transient toast
    public bool IsToastVisible { get => _isToastVisible; set => SetProperty(ref _isToastVisible, value); }
    public string ToastText { get => _toastText; set => SetProperty(ref _toastText, value); }

    /// <summary>
    /// The selected source path is read before the lists are cleared, because the old item
    /// instances are discarded. The new items flag the default by Id. The source selection is
    /// restored by matching either that saved path or InputDirectory, and then every target-derived
    /// property and the target IsSelected flags are refreshed.
    /// </summary>
    private void RebuildLibraryOptions()
    {
        var defaultId = _libraryService.DefaultLibrary?.Id;
        var auto = _libraryService.IsDefaultAuto;
        _allLibraryOptions.Clear();
        var selectedSourcePath = SelectedSourceLibrary?.Path;
        _allSourceLibraryOptions.Clear();
        foreach (var lib in _libraryService.Libraries)
        {
            _allLibraryOptions.Add(new LibraryPickerItemViewModel(lib, lib.Id == defaultId, auto, OnLibraryPicked));
            _allSourceLibraryOptions.Add(new LibraryPickerItemViewModel(lib, lib.Id == defaultId, auto, OnSourceLibraryPicked));
        }
        ApplyLibraryFilter();
        ApplySourceLibraryFilter();
        SelectedSourceLibrary = _allSourceLibraryOptions.FirstOrDefault(item =>
            PathsEqual(item.Path, selectedSourcePath) || PathsEqual(item.Path, InputDirectory));
        UpdateSourceLibrarySelectionStates();
        OnPropertyChanged(nameof(IsOutputDefaultAuto));
        OnPropertyChanged(nameof(IsOutputDefault));
        OnPropertyChanged(nameof(OutputDisplayName));
        OnPropertyChanged(nameof(DefaultBadgeText));
        UpdateLibrarySelection();
    }

    /// <summary>
    /// Trailing separators are trimmed on both sides and case is ignored, so an output of
    /// "D:\Pics\" selects the item whose path is "D:\Pics". Only items currently visible in the
    /// filtered list are updated.
    /// </summary>
    private void UpdateLibrarySelection()
    {
        var currentPath = OutputDirectory.TrimEnd('\\', '/');
        foreach (var option in LibraryOptions)
            option.IsSelected = string.Equals(option.Path.TrimEnd('\\', '/'), currentPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Callback of every source picker item: it selects the item, which copies its path into
    /// InputDirectory, and closes the picker.
    /// </summary>
    private void OnSourceLibraryPicked(LibraryPickerItemViewModel item)
    {
        SelectedSourceLibrary = item;
        IsSourceLibraryPickerOpen = false;
    }

    /// <summary>
    /// Runs when InputDirectory changes from outside the picker. A library with an equal normalized
    /// path becomes the selection, and its setter rewrites InputDirectory in the library's own
    /// spelling: typing "D:\Pics\" with a library at "D:\Pics" leaves "D:\Pics". No match clears
    /// the selection, so the trigger falls back to the generic source label.
    /// </summary>
    private void SyncSourceLibrarySelection()
    {
        var match = _allSourceLibraryOptions.FirstOrDefault(item => PathsEqual(item.Path, InputDirectory));
        if (!ReferenceEquals(SelectedSourceLibrary, match))
            SelectedSourceLibrary = match;
        UpdateSourceLibrarySelectionStates();
    }

    /// <summary>
    /// Marks selection by reference across the full list, including items hidden by the filter,
    /// then raises the four trigger properties that read SelectedSourceLibrary.
    /// </summary>
    private void UpdateSourceLibrarySelectionStates()
    {
        foreach (var option in _allSourceLibraryOptions)
            option.IsSelected = ReferenceEquals(option, SelectedSourceLibrary);
        OnPropertyChanged(nameof(SourceLibraryDisplayName));
        OnPropertyChanged(nameof(SourceLibraryDisplayPath));
        OnPropertyChanged(nameof(IsSourceLibraryDefault));
        OnPropertyChanged(nameof(SourceLibraryDefaultBadgeText));
    }

    /// <summary>
    /// The item is looked up again by Id; if the library no longer exists, nothing happens and the
    /// picker stays open.
    /// </summary>
    private void OnLibraryPicked(LibraryPickerItemViewModel item)
    {
        var lib = _libraryService.FindById(item.Id);
        if (lib == null) return;
        IsLibraryPickerOpen = false;
        ChooseLibrary(lib);
    }

    /// <summary>
    /// The chosen library is touched and becomes the target immediately; any prompt that follows
    /// only decides whether it also becomes the default. previousDefault is simply the entry
    /// registered for the old output path, used to skip prompts when the same library is picked
    /// again.
    /// </summary>
    private void ChooseLibrary(LibraryEntry library)
    {
        var previousDefault = _libraryService.FindByPath(OutputDirectory);
        _libraryService.Touch(library.Id);
        OutputDirectory = library.DirectoryPath;

        if (previousDefault?.Id == library.Id) return;

        if (!_libraryService.HasAnsweredDefaultPrompt)
        {
            // first time a target is set — show the welcome prompt at selection time
            _pendingConfirmLibrary = library;
            IsConfirmDialogFirstUse = true;
            ConfirmChosenName = library.Name;
            ConfirmChosenPath = library.DirectoryPath;
            ConfirmDontAskAgain = false;
            IsConfirmDialogVisible = true;
            return;
        }

        // The change prompt appears only while asking is enabled and a different default exists;
        // with no default at all, nothing is asked. The pending library waits in
        // _pendingConfirmLibrary until Yes or No is pressed.
        if (_libraryService.AskToChangeDefault)
        {
            var current = _libraryService.DefaultLibrary;
            if (current != null && current.Id != library.Id)
            {
                // non-blocking changed-target prompt: "Make default?" / "Keep default"
                _pendingConfirmLibrary = library;
                IsConfirmDialogFirstUse = false;
                ConfirmChosenName = library.Name;
                ConfirmChosenPath = library.DirectoryPath;
                ConfirmCurrentName = current.Name;
                ConfirmCurrentPath = current.DirectoryPath;
                ConfirmDontAskAgain = false;
                IsConfirmDialogVisible = true;
            }
        }
    }

    /// <summary>
    /// Promotes the pending library to default and confirms with a toast. If nothing is pending, it
    /// only hides the dialog.
    /// </summary>
    private void ConfirmYes()
    {
        IsConfirmDialogVisible = false;
        var lib = _pendingConfirmLibrary;
        if (lib == null) return;
        _libraryService.SetDefault(lib.Id);
        ShowToast(string.Format(Loc.LibDefaultToastFormat, lib.Name));
        _pendingConfirmLibrary = null;
    }

    /// <summary>
    /// No on the first-use prompt records that the prompt was answered so it is not shown again. No
    /// with "don't ask again" on the change prompt turns future change prompts off. A plain No lets
    /// the next differing choice ask again. The pending library is dropped in every case.
    /// </summary>
    private void ConfirmNo()
    {
        IsConfirmDialogVisible = false;
        if (IsConfirmDialogFirstUse)
            _libraryService.MarkDefaultPromptAnswered();
        else if (ConfirmDontAskAgain)
            _libraryService.AskToChangeDefault = false;
        _pendingConfirmLibrary = null;
    }

    /// <summary>
    /// Each call cancels the previous toast's delay, so an older timer cannot hide newer text. For
    /// example, toast A at 0 s and toast B at 2 s: A's delay is cancelled and B hides at 5.6 s. It
    /// is async void, so callers do not wait for it.
    /// </summary>
    private async void ShowToast(string text)
    {
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _toastCts = cts;
        ToastText = text;
        IsToastVisible = true;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3.6), cts.Token);
            if (!cts.IsCancellationRequested) IsToastVisible = false;
        }
        catch (TaskCanceledException) { /* superseded by a newer toast */ }
    }

    /// <summary>
    /// An entry that trims to empty is ignored. The text box is cleared before the library is
    /// added, and the picker closes either way.
    /// </summary>
    private void SubmitNewDirectory()
    {
        var path = NewDirectoryText.Trim();
        if (path.Length == 0) return;
        NewDirectoryText = string.Empty;

        var entry = _libraryService.AddOrGet(path, out var wasNew, NewLibraryLayout);
        IsLibraryPickerOpen = false;

        // A path already registered only shows a toast with that library's name; the target stays
        // unchanged and no default prompt appears.
        if (!wasNew)
        {
            ShowToast(string.Format(Loc.LibExistsToastFormat, entry.Name));
            return;
        }

        ChooseLibrary(entry);
    }

    /// <summary>
    /// The value is written to the config service before UpdateProcessButtonState runs, because the
    /// button reads IsConfigValid from the service rather than from this field.
    /// </summary>
    public string InputDirectory
    {
        get => _inputDirectory;
        set
        {
            if (SetProperty(ref _inputDirectory, value))
            {
                _directoryConfigService.InputDirectory = value;
                if (!_applyingSourceLibraryInput)
                    SyncSourceLibrarySelection();
                UpdateProcessButtonState();
            }
        }
    }

    /// <summary>
    /// Same ordering as InputDirectory, and in addition every target-derived property and the
    /// target picker's IsSelected flags are refreshed.
    /// </summary>
    public string OutputDirectory
    {
        get => _outputDirectory;
        set
        {
            if (SetProperty(ref _outputDirectory, value))
            {
                _directoryConfigService.OutputDirectory = value;
                UpdateProcessButtonState();
                OnPropertyChanged(nameof(OutputDisplayName));
                OnPropertyChanged(nameof(IsOutputDefaultAuto));
                OnPropertyChanged(nameof(IsOutputDefault));
                OnPropertyChanged(nameof(DefaultBadgeText));
                UpdateLibrarySelection();
            }
        }
    }

    /// <summary>
    /// Null or whitespace selections are ignored; any other value becomes InputDirectory, which
    /// also updates the source library picker.
    /// </summary>
    public string? SelectedRecentInput
    {
        get => _selectedRecentInput;
        set
        {
            if (SetProperty(ref _selectedRecentInput, value) && !string.IsNullOrWhiteSpace(value))
            {
                InputDirectory = value;
            }
        }
    }

    public bool IsProcessButtonEnabled
    {
        get => _isProcessButtonEnabled;
        set => SetProperty(ref _isProcessButtonEnabled, value);
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set { if (SetProperty(ref _isProcessing, value)) OnPropertyChanged(nameof(IsSyncScreenVisible)); }
    }

    public double ProgressValue
    {
        get => _progressValue;
        set { if (SetProperty(ref _progressValue, value)) OnPropertyChanged(nameof(PercentText)); }
    }

    public string ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    /// <summary>
    /// Plain notifying ring properties. They are reset in ProcessPhotosAsync, advanced by
    /// HandleProgressChanged and all marked complete by HandleProcessingCompleted.
    /// </summary>
    public double Phase1Progress
    {
        get => _phase1Progress;
        set => SetProperty(ref _phase1Progress, value);
    }

    public bool Phase1Indeterminate
    {
        get => _phase1Indeterminate;
        set => SetProperty(ref _phase1Indeterminate, value);
    }

    public double Phase2Progress
    {
        get => _phase2Progress;
        set => SetProperty(ref _phase2Progress, value);
    }

    public double Phase3Progress
    {
        get => _phase3Progress;
        set => SetProperty(ref _phase3Progress, value);
    }

    public bool Phase3Indeterminate
    {
        get => _phase3Indeterminate;
        set => SetProperty(ref _phase3Indeterminate, value);
    }

    public bool Phase1Completed
    {
        get => _phase1Completed;
        set => SetProperty(ref _phase1Completed, value);
    }

    public bool Phase2Completed
    {
        get => _phase2Completed;
        set => SetProperty(ref _phase2Completed, value);
    }

    public bool Phase3Completed
    {
        get => _phase3Completed;
        set => SetProperty(ref _phase3Completed, value);
    }

    public bool IsInputEnabled
    {
        get => _isInputEnabled;
        set => SetProperty(ref _isInputEnabled, value);
    }

    public bool IsProcessVisible
    {
        get => _isProcessVisible;
        set => SetProperty(ref _isProcessVisible, value);
    }

    public bool IsCancelVisible
    {
        get => _isCancelVisible;
        set => SetProperty(ref _isCancelVisible, value);
    }

    public bool IsPauseVisible
    {
        get => _isPauseVisible;
        set => SetProperty(ref _isPauseVisible, value);
    }

    public bool IsResumeVisible
    {
        get => _isResumeVisible;
        set => SetProperty(ref _isResumeVisible, value);
    }

    private bool _isStoppedView;

    /// <summary>
    /// Set only after a canceled run. It keeps the sync panel visible once IsProcessing is false,
    /// until NewRun or ResetProcessingState clears it.
    /// </summary>
    public bool IsStoppedView
    {
        get => _isStoppedView;
        set { if (SetProperty(ref _isStoppedView, value)) OnPropertyChanged(nameof(IsSyncScreenVisible)); }
    }

    /// <summary>Combined visibility: sync panel active (processing or stopped summary).</summary>
    public bool IsSyncScreenVisible => IsProcessing || IsStoppedView;

    public ICommand BrowseInputDirectoryCommand { get; }
    public ICommand BrowseOutputDirectoryCommand { get; }
    public IAsyncRelayCommand ProcessPhotosCommand { get; }
    public ICommand CancelProcessCommand { get; }
    public ICommand PauseProcessCommand { get; }
    public ICommand ResumeProcessCommand { get; }
    public ICommand NewRunCommand { get; }

    // ── Media filter dialog ────────────────────────────────────────────────
    public ICommand FilterDlgConfirmCommand { get; }
    public ICommand FilterDlgCancelCommand { get; }

    /// <summary>
    /// Shown and hidden only by PromptMediaFilterAsync, around the time it waits for the user's
    /// answer.
    /// </summary>
    public bool IsMediaFilterDialogVisible
    {
        get => _isMediaFilterDialogVisible;
        set => SetProperty(ref _isMediaFilterDialogVisible, value);
    }

    /// <summary>
    /// Radio trio over one enum field; assigning false is ignored, so only the radio being checked
    /// drives the value.
    /// </summary>
    public bool DlgFilterAll
    {
        get => _dlgFilter == ImportMediaFilter.All;
        set { if (value) SetDlgFilter(ImportMediaFilter.All); }
    }

    public bool DlgFilterPhoto
    {
        get => _dlgFilter == ImportMediaFilter.Photo;
        set { if (value) SetDlgFilter(ImportMediaFilter.Photo); }
    }

    public bool DlgFilterVideo
    {
        get => _dlgFilter == ImportMediaFilter.Video;
        set { if (value) SetDlgFilter(ImportMediaFilter.Video); }
    }

    /// <summary>
    /// A repeated value is a no-op. Otherwise all three names are raised, so the previously checked
    /// radio clears in the view.
    /// </summary>
    private void SetDlgFilter(ImportMediaFilter filter)
    {
        if (_dlgFilter == filter) return;
        _dlgFilter = filter;
        OnPropertyChanged(nameof(DlgFilterAll));
        OnPropertyChanged(nameof(DlgFilterPhoto));
        OnPropertyChanged(nameof(DlgFilterVideo));
    }

    /// <summary>
    /// Starts from the saved filter, or All when there are no settings, and waits on a fresh
    /// TaskCompletionSource while the dialog is shown. It returns true for confirm and false for
    /// cancel; the chosen value stays in _dlgFilter for the caller to read.
    /// </summary>
    private async Task<bool> PromptMediaFilterAsync()
    {
        _dlgFilter = _directoryConfigService.GetApplicationSettings()?.ImportMediaFilter ?? ImportMediaFilter.All;
        OnPropertyChanged(nameof(DlgFilterAll));
        OnPropertyChanged(nameof(DlgFilterPhoto));
        OnPropertyChanged(nameof(DlgFilterVideo));
        _filterDlgTcs = new TaskCompletionSource<bool>();
        IsMediaFilterDialogVisible = true;
        // Completes only when the confirm or cancel command sets the result; TrySetResult makes
        // any click after the first one do nothing.
        var ok = await _filterDlgTcs.Task;
        _filterDlgTcs = null;
        IsMediaFilterDialogVisible = false;
        return ok;
    }

    private void ConfirmMediaFilterDialog() => _filterDlgTcs?.TrySetResult(true);
    private void CancelMediaFilterDialog() => _filterDlgTcs?.TrySetResult(false);

    /// <summary>
    /// Leaves the stopped summary and returns the screen to its idle state; the last run's feed and
    /// counters stay until the next run clears them.
    /// </summary>
    private void NewRun()
    {
        IsStoppedView = false;
        ResetProcessingState();
    }

    public DirectorySelectionViewModel(
        IDialogService dialogService,
        INavigationService navigationService,
        IDirectoryConfigService directoryConfigService,
        IFileWatcherService fileWatcherService,
        IHistoryService historyService,
        ICleanProcessor cleanProcessor,
        IMediaImportService mediaImportService,
        IStatisticsService statisticsService,
        IEngagementApiService engagementApiService,
        ILibraryService libraryService)
    {
        // Initialize default button visibility state
        SetButtonVisibility(true, false, false, false);
        _dialogService = dialogService;
        _navigationService = navigationService;
        _directoryConfigService = directoryConfigService;
        _historyService = historyService;
        _fileWatcherService = fileWatcherService;
        _cleanProcessor = cleanProcessor;
        _mediaImportService = mediaImportService;
        _statisticsService = statisticsService;
        _engagementApiService = engagementApiService;
        _libraryService = libraryService;
        // Milestone baseline taken at startup, so only crossing a new multiple during this session
        // triggers a call. For example, 7,200 at startup gives 5,000; a run ending at 9,000 does
        // nothing, and one ending at 10,100 calls the API.
        _lastEngagementMilestone = _statisticsService.GetTotalPhotosProcessed() / FREE_THRESHOLD * FREE_THRESHOLD;
        // Order matters. The saved directories load first, then the MRU list, then the
        // once-per-process last-run input (in the background). The most recently used library then
        // overrides the output, the picker lists are built and marked, and finally the button
        // state is computed.
        LoadDirectoryConfiguration();
        LoadMruFromSettings();
        ApplyLastRunInputDirectoryIfFirstDisplay();
        PreselectMostRecentLibrary();
        RebuildLibraryOptions();
        UpdateProcessButtonState();

        // Events raised with this instance as sender are skipped, so only changes made elsewhere
        // reload the directory fields.
        _directoryConfigService.ConfigurationChanged += (sender, _) =>
        {
            if (!ReferenceEquals(sender, this))
                LoadDirectoryConfiguration();
        };

        // The rebuild replaces bound collections, so it is posted to the UI thread and runs after
        // the current UI work finishes.
        _libraryService.Changed += (_, _) => Dispatcher.UIThread.Post(RebuildLibraryOptions);

        // The processor handlers post their work to the UI thread; the file-watcher handlers run
        // on whatever thread raises their events.
        _cleanProcessor.ProgressChanged += OnProgressChanged;
        _cleanProcessor.ProcessingCompleted += OnProcessingCompleted;
        _fileWatcherService.ProgressUpdated += OnProgressUpdated;
        _fileWatcherService.FileReady += OnFileReady;

        BrowseInputDirectoryCommand = new AsyncRelayCommand(BrowseInputDirectoryAsync);
        BrowseOutputDirectoryCommand = new AsyncRelayCommand(BrowseOutputDirectoryAsync);
        ProcessPhotosCommand = new AsyncRelayCommand(ProcessPhotosAsync);
        CancelProcessCommand = new RelayCommand(CancelProcess);
        PauseProcessCommand = new RelayCommand(PauseProcess);
        ResumeProcessCommand = new RelayCommand(ResumeProcess);
        NewRunCommand = new RelayCommand(NewRun);
        FilterDlgConfirmCommand = new RelayCommand(ConfirmMediaFilterDialog);
        FilterDlgCancelCommand = new RelayCommand(CancelMediaFilterDialog);
        ToggleLibraryPickerCommand = new RelayCommand(() => IsLibraryPickerOpen = !IsLibraryPickerOpen);
        ToggleSourceLibraryPickerCommand = new RelayCommand(() => IsSourceLibraryPickerOpen = !IsSourceLibraryPickerOpen);
        ManageLibrariesCommand = new RelayCommand(() => { IsLibraryPickerOpen = false; _navigationService.NavigateTo("DirectoryStats"); });
        SubmitNewDirectoryCommand = new RelayCommand(SubmitNewDirectory);
        ConfirmYesCommand = new RelayCommand(ConfirmYes);
        ConfirmNoCommand = new RelayCommand(ConfirmNo);
    }

    /// <summary>
    /// Writes the backing field and the config service directly, without notifications or a button
    /// update. The constructor publishes the value afterwards through RebuildLibraryOptions and
    /// UpdateProcessButtonState. When such a library exists, it overrides the output loaded from
    /// configuration.
    /// </summary>
    private void PreselectMostRecentLibrary()
    {
        var mruLibrary = _libraryService.GetMostRecentlyUsed();
        if (mruLibrary is null)
            return;

        _outputDirectory = mruLibrary.DirectoryPath;
        _directoryConfigService.OutputDirectory = _outputDirectory;
    }

    /// <summary>
    /// Cancel is visible in any running state, Pause only while processing, Resume only while
    /// paused, and Process only in the initial state; arguments left out count as false.
    /// </summary>
    private void SetButtonVisibility(bool initial = false, bool processing = false, 
        bool paused = false, bool resumed = false)
    {
        IsProcessVisible = initial;
        IsCancelVisible = processing || paused || resumed;
        IsPauseVisible = processing;
        IsResumeVisible = paused;
    }

    /// <summary>
    /// Unlike HandleProgressChanged, this sets ProgressValue as reported, so it can move down.
    /// </summary>
    private void OnProgressUpdated(object? sender, ProgressUpdateEventArgs e)
    {
        ProgressValue = e.ProgressPercentage;
        ProgressText = $"Processing {e.ProcessedItems} of {e.TotalItems} ({e.ProgressPercentage:F0}%)";
    }

    /// <summary>
    /// Acts only once progress has reached 100: it ends processing and opens the summary report
    /// without history data.
    /// </summary>
    private void OnFileReady(object? sender, FileReadyEventArgs e)
    {
        if (ProgressValue >= 100)
        {
            IsProcessing = false;
            IsInputEnabled = true;
            _navigationService.NavigateToSummaryReport();
        }
    }

    /// <summary>
    /// The processor event may arrive on a worker thread, so the handling is posted to the UI
    /// thread that owns the bound properties.
    /// </summary>
    private void OnProgressChanged(object? sender, ProgressEventArgs e)
    {
        Dispatcher.UIThread.Post(() => HandleProgressChanged(e));
    }

    // Internal for unit testing only — callers outside tests should go through the
    // EventHandler<ProgressEventArgs>, which marshals onto the UI dispatcher first.
    internal void HandleProgressChanged(ProgressEventArgs e)
    {
        // Update overall progress
        ProgressValue = Math.Max(ProgressValue, e.ProgressPercentage);

        // Update progress text
        var phaseName = e.CurrentBatch switch
        {
            1 => "Discovery",
            2 => "Analyze",
            3 => "Organize",
            _ => "Processing"
        };
        // Tracks actual work progress, not the discovery-milestone ProgressPercentage.
        // Display logic for Phase 1 is updated separately below.
        if (e.ActualTotalFiles > 0)
        {
            // A new batch number starts the counters over, so for example 500 files counted during
            // batch 2 do not show as processed at the start of batch 3.
            if (e.CurrentBatch != _lastPhase)
            {
                _lastPhase = e.CurrentBatch;
                _maxActualFilesProcessed = 0;
                _lastActualTotalFiles = 0;
            }

            // An event with no processed count leaves the counters as they are but still shows its
            // current file.
            if (e.ActualFilesProcessed > 0)
            {
                _maxActualFilesProcessed = Math.Max(_maxActualFilesProcessed, e.ActualFilesProcessed);
                _lastActualTotalFiles = e.ActualTotalFiles;

                ProgressText = !string.IsNullOrEmpty(e.CurrentFile)
                    ? $"{phaseName}: {e.CurrentFile}"
                    : $"{phaseName}...";
            }
            else if (!string.IsNullOrEmpty(e.CurrentFile))
            {
                ProgressText = $"{phaseName}: {e.CurrentFile}";
            }
        }
        else
        {
            ProgressText = !string.IsNullOrEmpty(e.CurrentFile)
                ? $"{phaseName}: {e.CurrentFile}"
                : $"{phaseName}...";
        }

        // Update phase-specific progress
        switch (e.CurrentBatch)
        {
            case 1: // Discovery phase
                // For example, an event at 4 % keeps ring 1 spinning at 0, and the first event at
                // 10 % or more fills it. The later rings are zeroed so that a return to discovery
                // clears them.
                if (e.ProgressPercentage >= 10)
                {
                    // Enumeration complete: all discovery work done, scan step becomes definite so ring fills.
                    Phase1Progress = 100;
                    Phase1Indeterminate = false;
                    Phase1Completed = true;
                }
                else
                {
                    // Enumeration still counting: actual work not known yet — stay indeterminate with live count.
                    Phase1Progress = 0;
                    Phase1Indeterminate = true;
                    Phase1Completed = false;
                }
                _maxPhase1Progress = Phase1Progress;
                Phase2Progress = 0;
                Phase3Progress = 0;
                Phase3Indeterminate = false;
                Phase2Completed = false;
                Phase3Completed = false;
                break;

            case 2: // Duplicate detection
                Phase1Progress = 100;
                Phase1Indeterminate = false;
                Phase1Completed = true;
                _maxPhase1Progress = Phase1Progress;
                // The first phase-2 event reporting exactly 10 while the ring is still 0 shows 0;
                // other values are shown as reported. For example, 10 gives 0, 35 gives 35, and a
                // later 10 gives 10, because the mark is then 35.
                Phase2Progress = _maxPhase2Progress == 0 && e.ProgressPercentage == 10 ? 0 : e.ProgressPercentage;
                _maxPhase2Progress = Phase2Progress;
                Phase3Progress = 0;
                Phase3Indeterminate = false;
                Phase2Completed = Phase2Progress >= 100;
                Phase3Completed = false;
                break;

            case 3: // File processing
                Phase1Progress = 100;
                Phase1Indeterminate = false;
                Phase1Completed = true;
                _maxPhase1Progress = Phase1Progress;
                Phase2Progress = 100;
                Phase2Completed = true;
                _maxPhase2Progress = Phase2Progress;
                Phase3Indeterminate = false;
                // Ring 3 never moves backwards within a run: 60 followed by 55 stays at 60.
                Phase3Progress = Math.Max(_maxPhase3Progress, e.ProgressPercentage);
                _maxPhase3Progress = Phase3Progress;
                Phase3Completed = Phase3Progress >= 100;
                break;

            // Any batch number other than 1 to 3 fills and completes all three rings.
            default:
                // Keep all phases at 100% if we've reached a beyond-normal phase
                Phase1Progress = Math.Max(_maxPhase1Progress, 100);
                Phase2Progress = Math.Max(_maxPhase2Progress, 100);
                Phase3Progress = Math.Max(_maxPhase3Progress, 100);
                Phase3Indeterminate = false;
                Phase1Completed = Phase2Completed = Phase3Completed = true;
                break;
        }

        // Runs last, so it reads the file counters that were just updated above.
        UpdateSyncState(e);
    }

    /// <summary>
    /// Updates the sync workspace (step tracker, live feed, year summary) from a
    /// progress event. The progress event carries file information directly
    /// (CurrentFileSourcePath / CurrentFileDateTaken / CurrentFileDestinationFolder).
    /// </summary>
    private void UpdateSyncState(ProgressEventArgs e)
    {
        // Batches up to 2 map to step 1. Batch 3 maps to step 2 until ProcessedFiles reaches 94,
        // and to step 3 from then on.
        SyncStep = e.CurrentBatch <= 2 ? 1 : (e.ProcessedFiles >= 94 ? 3 : 2);
        // The error count only grows during a run; a lower count in a later event is ignored.
        SyncErrorCount = Math.Max(SyncErrorCount, e.ErrorCount);
        OnPropertyChanged(nameof(SyncProcessedCount));
        OnPropertyChanged(nameof(SyncTotalSuffix));

        // Copy throughput: byte total/progress arrive on the ProgressEventArgs while
        // the copy runs. The elapsed time at the start of the copy phase is captured,
        // so the throughput is based on the copy phase only.
        if (e.TotalBytes > 0 || e.BytesProcessed > 0)
        {
            // Updated only when the event carries byte data, so events without it keep the last
            // known totals for speed and ETA.
            _syncTotalBytes = e.TotalBytes;
            _syncBytesProcessed = e.BytesProcessed;
            OnPropertyChanged(nameof(SyncBytesText));
            OnPropertyChanged(nameof(HasByteStats));
            OnPropertyChanged(nameof(SyncMetaText));
        }
        // Captured once per run; ResetSyncState clears the flag so the next run measures its own
        // copy phase.
        if (e.CurrentBatch == 3 && !_copyPhaseStarted)
        {
            _copyPhaseStarted = true;
            _copyStartElapsed = _syncWatch?.Elapsed ?? TimeSpan.Zero;
        }

        // Computed once, from the first event that has a file total while the statistics service
        // reports a positive average; after that it is not recomputed during the run.
        if (_estimatedTotalSeconds <= 0 && _lastActualTotalFiles > 0)
        {
            var avgSeconds = _statisticsService.GetAverageProcessingTimePerPhoto();
            if (avgSeconds > 0)
                _estimatedTotalSeconds = _lastActualTotalFiles * avgSeconds;
        }

        // Only copy-phase events that name a source file add to the feed and the counters; all
        // other events just update the chip.
        if (e.CurrentBatch == 3 && !string.IsNullOrEmpty(e.CurrentFileSourcePath))
        {
            var item = new SyncFeedItemViewModel(
                e.CurrentFileSourcePath,
                e.CurrentFileDestinationFolder,
                e.CurrentFileDateTaken,
                e.CurrentFileIsDuplicate,
                OutputDirectory);
            // The chip shows "name → destination" when the item has a destination label, and the
            // file name alone otherwise.
            CurrentFileChipText = item.HasDestLabel
                ? $"{item.FileName} → {item.DestLabel}"
                : item.FileName;
            // Duplicates are counted separately and never reach the year bars; a classified file
            // without a year is counted but adds no bar.
            if (item.IsDuplicate)
            {
                SyncDuplicatesIgnored++;
            }
            else
            {
                SyncClassified++;
                if (item.Year is { } year) AddYearCount(year);
            }

            // Newest first. The 25th insert evicts the oldest item and unloads its thumbnail
            // before removing it.
            LiveFeed.Insert(0, item);
            while (LiveFeed.Count > FeedMaxItems)
            {
                LiveFeed[^1].UnloadThumbnail();
                LiveFeed.RemoveAt(LiveFeed.Count - 1);
            }
            // The thumbnail load is started only after the item is in the feed, and it is not
            // awaited.
            item.LoadThumbnailAsync();
        }
        else
        {
            // Other events show their raw CurrentFile text, or clear the chip when there is none.
            CurrentFileChipText = e.CurrentFile ?? string.Empty;
        }
    }

    /// <summary>
    /// For example, with bars 2019 and 2022, a first 2021 file creates a bar with count 1 at index
    /// 1; the next 2021 file only increments it. Every bar is then rescaled.
    /// </summary>
    private void AddYearCount(int year)
    {
        if (_yearBarByYear.TryGetValue(year, out var existing))
        {
            existing.Count++;
        }
        else
        {
            existing = new YearBarItemViewModel(year.ToString(), year, 0, 1);
            _yearBarByYear[year] = existing;
            var index = 0;
            // A bar without a year counts as int.MaxValue, so new years are inserted before any
            // such bars.
            while (index < YearBars.Count &&
                   (YearBars[index].Year ?? int.MaxValue) < year) index++;
            YearBars.Insert(index, existing);
        }
        RescaleYearBars();
    }

    /// <summary>
    /// Every bar is rescaled because one increment can raise the maximum; with no bars the maximum
    /// is 0.
    /// </summary>
    private void RescaleYearBars()
    {
        var maxCount = _yearBarByYear.Count > 0 ? _yearBarByYear.Values.Max(b => b.Count) : 0;
        foreach (var bar in YearBars) bar.Rescale(maxCount);
    }

    /// <summary>
    /// Any previous timer and stopwatch are stopped first, so two timers never tick for one run.
    /// </summary>
    private void StartSyncTimer()
    {
        StopSyncTimer();
        _syncWatch = Stopwatch.StartNew();
        ElapsedText = "00:00";
        try
        {
            // Ticks every 500 ms at Background priority, below input and rendering work on the UI
            // dispatcher.
            _syncTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(500),
                DispatcherPriority.Background,
                (_, _) => UpdateTiming());
            _syncTimer.Start();
        }
        catch
        {
            // If the timer cannot be created, the run continues; the timing texts then change only
            // through direct UpdateTiming calls.
            _syncTimer = null;
        }
        // An immediate tick shows "00:00" and blank estimates without waiting for the first
        // interval.
        UpdateTiming();
    }

    /// <summary>
    /// The stopwatch is cleared too, so a later UpdateTiming reports zero elapsed time and blank
    /// estimates.
    /// </summary>
    private void StopSyncTimer()
    {
        _syncTimer?.Stop();
        _syncTimer = null;
        _syncWatch = null;
    }

    // Internal for unit testing only — the DispatcherTimer drives this on the UI thread.
    internal void UpdateTiming()
    {
        var elapsed = _syncWatch?.Elapsed ?? TimeSpan.Zero;
        // 3,725 seconds shows as "1:02:05"; 125 seconds shows as "02:05".
        ElapsedText = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{elapsed.Minutes:00}:{elapsed.Seconds:00}";

        // Estimates stay blank for the first half second and until progress passes 1 %; this also
        // keeps the percentage-based ETA from dividing by a value near zero.
        if (_syncWatch == null || elapsed.TotalSeconds < 0.5 || ProgressValue <= 1)
        {
            SyncEtaText = string.Empty;
            SyncRateText = string.Empty;
            SyncSpeedText = string.Empty;
            return;
        }

        var processed = Math.Max(_maxActualFilesProcessed, 0);
        // For example, 120 files after 2.0 minutes gives 60 per minute. The minimum of 1 keeps a
        // slow start from showing 0.
        SyncRateText = processed > 0 ? string.Format(Loc.SyncRateMinFormat, Math.Max(1, (int)Math.Round(processed / elapsed.TotalMinutes))) : string.Empty;

        // Copy throughput from the processed bytes; ETA per remaining bytes.
        var copyElapsed = _copyPhaseStarted ? elapsed - _copyStartElapsed : TimeSpan.Zero;
        // For example, 314,572,800 bytes copied over 10 seconds gives "30.0 MB/s", using the
        // localized unit.
        SyncSpeedText = _syncBytesProcessed > 0 && copyElapsed.TotalSeconds >= 0.5
            ? FormatSize((long)(_syncBytesProcessed / copyElapsed.TotalSeconds)) + "/s"
            : string.Empty;

        // The ETA source is chosen in order: copied bytes during the copy phase, then the stored
        // duration estimate minus elapsed time, then percentage progress. Byte example: 200 of
        // 1,000 MB after 10 s of copying leaves 40 s. Percentage example: 25 % after 30 s leaves
        // 90 s.
        double etaSeconds;
        if (_syncTotalBytes > 0 && _syncBytesProcessed > 0 && copyElapsed.TotalSeconds >= 0.5)
        {
            var mbPerSecond = _syncBytesProcessed / copyElapsed.TotalSeconds;
            etaSeconds = (_syncTotalBytes - _syncBytesProcessed) / mbPerSecond;
        }
        else if (_estimatedTotalSeconds > 0)
            etaSeconds = Math.Max(0, _estimatedTotalSeconds - elapsed.TotalSeconds);
        else
            etaSeconds = elapsed.TotalSeconds * (100 - ProgressValue) / ProgressValue;
        // From 60 seconds on, minutes are rounded up, so 90 s shows 2 minutes; below that, seconds
        // are rounded with a minimum of 1, so 0.3 s shows 1.
        SyncEtaText = etaSeconds >= 60
            ? string.Format(Loc.SyncLeftMinutesFormat, (int)Math.Ceiling(etaSeconds / 60))
            : string.Format(Loc.SyncLeftSecondsFormat, Math.Max(1, (int)Math.Round(etaSeconds)));
    }

    /// <summary>
    /// Binary units: KB as a whole number and MB or GB with one decimal. For example, 2,048 gives
    /// "2 KB", 1,572,864 gives "1.5 MB", and 1,000 gives "1000 B".
    /// </summary>
    private string FormatSize(long bytes)
    {
        if (bytes >= 1024.0 * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F1} {Loc.SizeUnitGB}";
        if (bytes >= 1024.0 * 1024) return $"{bytes / (1024.0 * 1024):F1} {Loc.SizeUnitMB}";
        if (bytes >= 1024) return $"{bytes / 1024.0:F0} {Loc.SizeUnitKB}";
        return $"{bytes} B";
    }

    /// <summary>
    /// Posted to the UI thread for the same reason as OnProgressChanged.
    /// </summary>
    private void OnProcessingCompleted(object? sender, ProcessingCompletedEventArgs e)
    {
        Dispatcher.UIThread.Post(() => HandleProcessingCompleted(e));
    }

    // Callers should go through the EventHandler<ProcessingCompletedEventArgs>,
    // which marshals onto the UI dispatcher first.
    public void HandleProcessingCompleted(ProcessingCompletedEventArgs e)
    {
        // Buttons, input and all three rings are reset before the outcome is checked, so a
        // canceled run also shows its rings as complete.
        SetButtonVisibility(initial: true);
        IsProcessing = false;
        IsInputEnabled = true;
        Phase2Completed = Phase3Completed = Phase1Completed = true;
        StopSyncTimer();

        // A canceled run clears the step tracker and switches to the stopped summary; no milestone
        // check or report follows.
        if (e.Canceled)
        {
            ProgressText = "Processing canceled";
            SyncStep = 0;
            IsStoppedView = true;
            return;
        }

        // Step 4 marks all three steps done in the tracker.
        SyncStep = 4;

        // Check engagement milestone after job completion
        CheckEngagementMilestone();

        // Navigate to summary report with the history data
        if (e.History != null)
        {
            // The report opens only when the processor supplied history.
            _navigationService.NavigateToSummaryReport(e.History);
        }
    }

    /// <summary>
    /// Last milestone for which the engagement call was made; set in the constructor and advanced
    /// by CheckEngagementMilestone.
    /// </summary>
    private long _lastEngagementMilestone;
    private bool _isLibraryPickerOpen;
    private LibraryPickerItemViewModel? _selectedSourceLibrary;
    private bool _applyingSourceLibraryInput;
    private bool _isSourceLibraryPickerOpen;
    private bool _isConfirmDialogVisible;
    private bool _isConfirmDialogFirstUse;
    private string _confirmChosenName = string.Empty;
    private string _confirmChosenPath = string.Empty;
    private string _confirmCurrentName = string.Empty;
    private string _confirmCurrentPath = string.Empty;
    private bool _confirmDontAskAgain;
    /// <summary>
    /// Library waiting for an answer in the default-library dialog; cleared by ConfirmYes when it
    /// is set, and always by ConfirmNo.
    /// </summary>
    private LibraryEntry? _pendingConfirmLibrary;
    private string _toastText = string.Empty;
    private bool _isToastVisible;
    private CancellationTokenSource? _toastCts;

    public ObservableCollection<LibraryPickerItemViewModel> LibraryOptions { get; } = new();
    public ObservableCollection<LibraryPickerItemViewModel> SourceLibraryOptions { get; } = new();
    private string _newDirectoryText = string.Empty;
    private bool _isMediaFilterDialogVisible;
    /// <summary>
    /// Non-null only while PromptMediaFilterAsync is waiting for the dialog's answer.
    /// </summary>
    private TaskCompletionSource<bool>? _filterDlgTcs;
    private ImportMediaFilter _dlgFilter;

    /// <summary>
    /// The milestone is stored before the call, so a failed call is not retried for the same
    /// milestone; errors are swallowed. It is async void, so HandleProcessingCompleted does not
    /// wait for it.
    /// </summary>
    private async void CheckEngagementMilestone()
    {
        var currentTotal = _statisticsService.GetTotalPhotosProcessed();
        var currentMilestone = currentTotal / FREE_THRESHOLD * FREE_THRESHOLD;
        if (currentMilestone > _lastEngagementMilestone && currentMilestone > 0)
        {
            _lastEngagementMilestone = currentMilestone;

            try
            {
                await _engagementApiService.CallEngagementApiAsync();
            }
            catch
            {
                // Silently ignore engagement API errors
            }
        }
    }

    /// <summary>
    /// Writes the backing fields directly, skipping the setters' write-back to the config service
    /// and the source picker sync, then raises the notifications by hand.
    /// </summary>
    private void LoadDirectoryConfiguration()
    {
        _inputDirectory = _directoryConfigService.InputDirectory;
        _outputDirectory = _directoryConfigService.OutputDirectory;
        OnPropertyChanged(nameof(InputDirectory));
        OnPropertyChanged(nameof(OutputDirectory));
        UpdateProcessButtonState();
    }

    /// <summary>
    /// Only a browsed folder updates and saves the recent list; typed or picked inputs do not.
    /// </summary>
    private async Task BrowseInputDirectoryAsync()
    {
        var folder = await _dialogService.BrowseFolderAsync("Select input directory");
        if (!string.IsNullOrWhiteSpace(folder))
        {
            InputDirectory = folder;

            // Update MRU list
            AddToMru(RecentInputDirectories, folder);
            PersistMru();
        }
    }

    /// <summary>
    /// Same flow as SubmitNewDirectory: an existing library only shows a toast, and a new one goes
    /// through ChooseLibrary.
    /// </summary>
    private async Task BrowseOutputDirectoryAsync()
    {
        var folder = await _dialogService.BrowseFolderAsync("Select output directory");
        if (!string.IsNullOrWhiteSpace(folder))
        {
            var entry = _libraryService.AddOrGet(folder, out var wasNew, NewLibraryLayout);
            IsLibraryPickerOpen = false;
            if (!wasNew)
            {
                ShowToast(string.Format(Loc.LibExistsToastFormat, entry.Name));
                return;
            }

            ChooseLibrary(entry);
        }
    }

    /// <summary>
    /// Loads recent input directories from persisted application settings.
    /// </summary>
    private void LoadMruFromSettings()
    {
        var app = _directoryConfigService.GetApplicationSettings();
        RecentInputDirectories.Clear();
        // A null list leaves the collection empty. Whitespace entries are skipped and exact
        // duplicates are removed with the default case-sensitive comparison.
        if (app.RecentInputDirectories != null)
        {
            foreach (var path in app.RecentInputDirectories
                                     .Where(s => !string.IsNullOrWhiteSpace(s))
                                     .Distinct())
            {
                RecentInputDirectories.Add(path);
            }
        }
    }

    /// <summary>
    /// Moves the given value to the top of the MRU list, enforces maxItems.
    /// </summary>
    private static void AddToMru(ObservableCollection<string> list, string value, int maxItems = 10)
    {
        // The match ignores case. For example, [B, A, C] with "a" added becomes [a, B, C], keeping
        // the new spelling; entries beyond maxItems are dropped from the end.
        var existing = list.FirstOrDefault(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            list.Remove(existing);
        }
        list.Insert(0, value);
        while (list.Count > maxItems)
        {
            list.RemoveAt(list.Count - 1);
        }
    }

    /// <summary>
    /// Persists the current MRU lists back via the same config store.
    /// </summary>
    private void PersistMru()
    {
        // Current settings are reloaded and only the recent list is replaced before saving, so the
        // other stored settings keep their values.
        var app = _directoryConfigService.GetApplicationSettings();
        app.RecentInputDirectories = RecentInputDirectories.ToList();
        _directoryConfigService.SaveApplicationSettings(app);
    }

    /// <summary>
    /// Once per application run, applies the source directory of the most recent
    /// processing history as the input directory.
    /// </summary>
    private void ApplyLastRunInputDirectoryIfFirstDisplay()
    {
        // Runs for the first instance only; the flag is set before the background work starts.
        if (_initialDirectoriesApplied)
            return;

        _initialDirectoriesApplied = true;

        // Fire-and-forget on the thread pool, so the constructor does not wait for the history
        // scan; any exception is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                ProcessingHistoryMetadata? lastMetadata = null;
                // Keeps the metadata with the latest StartTime among all enumerated histories.
                await _historyService.EnumerateHistoriesMetadataAsync(metadata =>
                {
                    if (lastMetadata == null || metadata.StartTime > lastMetadata.StartTime)
                    {
                        lastMetadata = metadata;
                    }
                });

                if (lastMetadata != null)
                {
                    // The property setter touches bound state and the config service, so it runs
                    // on the UI thread, followed by a save.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        InputDirectory = lastMetadata.SourceDirectory;
                        _directoryConfigService.SaveConfiguration();
                    });
                }
            }
            catch
            {
                // Ignore if no history exists yet
            }
        });
    }

    private async Task ProcessPhotosAsync()
    {
        // A run that is still winding down after Cancel blocks a new start; the user only gets a
        // toast.
        if (_cleanProcessor.IsRunning)
        {
            ShowToast(Loc.OrgRunStillStopping);
            return;
        }

        // The UI switches to processing before validation, so every failed check below must call
        // ResetProcessingState to bring the idle screen back.
        IsProcessing = true;
        IsInputEnabled = false;
        ProgressValue = 0;
        ProgressText = "Initializing...";
        _maxPhase1Progress = 0;
        _maxPhase2Progress = 0;
        _maxPhase3Progress = 0;
        _maxActualFilesProcessed = 0;
        _lastActualTotalFiles = 0;
        _lastPhase = 0;
        Phase1Progress = 0;
        Phase2Progress = 0;
        Phase3Progress = 0;
        Phase1Indeterminate = true;
        Phase2Completed = Phase3Completed = Phase1Completed = false;

        ResetSyncState();
        SetSyncEndpoints();

        // Validate input
        if (string.IsNullOrWhiteSpace(InputDirectory))
        {
            _dialogService.ShowError(Loc.OrgSelectSource, "Error");
            ResetProcessingState();
            return;
        }

        if (string.IsNullOrWhiteSpace(OutputDirectory))
        {
            _dialogService.ShowError(Loc.OrgSelectTarget, "Error");
            ResetProcessingState();
            return;
        }

        // A target inside the source, or the reverse, is rejected. For example, "C:\Photos" and
        // "C:\Photos\Library" overlap, while "C:\A" and "C:\AB" do not.
        if (PathsOverlap(InputDirectory, OutputDirectory))
        {
            _dialogService.ShowError(Loc.OrgOverlappingEndpoints, "Error");
            ResetProcessingState();
            return;
        }

        // Validate directories exist
        if (!await Task.Run(() => Directory.Exists(InputDirectory)))
        {
            // The existence checks run off the UI thread; a missing source shows the same message
            // as an empty one.
            _dialogService.ShowError(Loc.OrgSelectSource, "Error");
            ResetProcessingState();
            return;
        }

        // A missing target is created only after confirmation. Declining, or a failed creation,
        // returns to the idle screen; the failure shows the exception message.
        if (!await Task.Run(() => Directory.Exists(OutputDirectory)))
        {
            // Create output directory if it doesn't exist
            if (!await _dialogService.ShowConfirmationAsync(
                string.Format(Loc.OrgCreateTargetMessage, OutputDirectory),
                Loc.OrgCreateTargetTitle))
            {
                ResetProcessingState();
                return;
            }

            try
            {
                await Task.Run(() => Directory.CreateDirectory(OutputDirectory));
            }
            catch (Exception ex)
            {
                _dialogService.ShowError(string.Format(Loc.OrgCreateTargetError, ex.Message), Loc.OrgCreateTargetErrorTitle);
                ResetProcessingState();
                return;
            }
        }

        try
        {
            // Cancel and Pause are already visible while the filter and duplicate dialogs are
            // open.
            SetButtonVisibility(processing: true);
            // ── Load settings and prompt for duplicate handling ──────────────
            var appSettings = _directoryConfigService.GetApplicationSettings();
            if (!await PromptMediaFilterAsync())
            {
                ResetProcessingState();
                return;
            }
            // The chosen filter is saved before the duplicate check, so it becomes the preset for
            // the next run even if the user cancels at the duplicate dialog.
            appSettings.ImportMediaFilter = _dlgFilter;
            _directoryConfigService.SaveApplicationSettings(appSettings);
            var handleDuplicatesMode = appSettings.HandleDuplicates;

            // Only in Ask mode are the already-imported files counted, using the chosen
            // filter. When none exist, no dialog appears and Ask is passed on to RunAsync.
            if (handleDuplicatesMode == DuplicateHandling.Ask)
            {
                var existingKeys = await Task.Run(() =>
                    _mediaImportService.GetAlreadyImportedFileKeys(InputDirectory, OutputDirectory, appSettings.ImportMediaFilter));
                var existingCount = existingKeys.Count;
                if (existingCount > 0)
                {
                    var duplicateMessage = $"{existingCount} files already exist in the destination folder.";
                    var options = new List<string> { "Cancel", "Skip duplicates", "Overwrite duplicates" };
                    var choice = await _dialogService.ShowListSelectionAsync(
                        "Duplicate files detected", options, duplicateMessage);
                    // Index 1 maps to Skip and index 2 to Overwrite. Index 0 cancels; any other
                    // result continues with AlwaysAsk.
                    var chosenMode = choice switch
                    {
                        1 => DuplicateHandling.Skip,
                        2 => DuplicateHandling.Overwrite,
                        _ => DuplicateHandling.Ask
                    };
                    handleDuplicatesMode = chosenMode;
                    if (choice == 0)
                    {
                        ProgressText = "Import canceled";
                        ResetProcessingState();
                        return;
                    }
                }
            }

            // The counters and sync state are set up again right before the run, followed by the
            // source and target labels and the timer.
            IsProcessing = true;
            IsInputEnabled = false;
            ProgressValue = 0;
            ProgressText = "Starting...";
            _maxPhase1Progress = 0;
            _maxPhase2Progress = 0;
            _maxPhase3Progress = 0;
            _maxActualFilesProcessed = 0;
            _lastActualTotalFiles = 0;
            _lastPhase = 0;
            ResetSyncState();
            SetSyncEndpoints();
            StartSyncTimer();

            // Save directory configuration
            _directoryConfigService.SaveConfiguration();

            // Start cancellation token
            _cancellationTokenSource = new CancellationTokenSource();

            // Start processing
            var generateReports = appSettings.GenerateReports;
            var copyVerification = appSettings.CopyVerification;
            _cleanProcessor.UseParallelProcessing = appSettings.UseParallelProcessing;
            // Awaits the whole run on the thread pool. Progress and completion reach the UI
            // through the processor events; only exceptions surface here and trigger a reset.
            await Task.Run(() => _cleanProcessor.RunAsync(
                InputDirectory,
                OutputDirectory,
                handleDuplicatesMode,
                generateReports,
                copyVerification,
                appSettings.ImportMediaFilter,
                _cancellationTokenSource.Token));
        }
        catch (OperationCanceledException)
        {
            ProgressText = "Operation canceled";
            ResetProcessingState();
        }
        catch (Exception ex)
        {
            _dialogService.ShowError($"An error occurred: {ex.Message}", "Error");
            ResetProcessingState();
        }
    }

    /// <summary>
    /// The run screen's source and target labels, set as soon as a run starts so the dialogs that
    /// come before it never show the previous run's. The source label prefers the registered
    /// library name and falls back to a name derived from the path; the target reuses
    /// OutputDisplayName.
    /// </summary>
    private void SetSyncEndpoints()
    {
        var sourceLibraryName = string.IsNullOrWhiteSpace(InputDirectory) ? null : _libraryService.FindByPath(InputDirectory)?.Name;
        SyncSourceName = !string.IsNullOrEmpty(sourceLibraryName) ? sourceLibraryName : LibraryPickerItemViewModel.GetDisplayName(InputDirectory);
        SyncSourcePath = InputDirectory;
        SyncTargetName = OutputDisplayName;
        SyncTargetPath = OutputDirectory;
    }

    /// <summary>
    /// The buttons return to idle at once, while the run itself ends later through
    /// ProcessingCompleted. The token is cancelled only once; pressing Process again in between
    /// hits the IsRunning guard.
    /// </summary>
    private void CancelProcess()
    {
        SetButtonVisibility(initial: true);
        if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
            ProgressText = "Canceling...";
        }
    }

    /// <summary>
    /// Shows Resume and Cancel and asks the processor to pause; the processor decides when work
    /// actually stops.
    /// </summary>
    private void PauseProcess()
    {
        SetButtonVisibility(initial: false, processing: false, paused: true);
        _cleanProcessor.Pause();
        ProgressText = "Processing paused";
    }

    /// <summary>
    /// After resuming, only Cancel is visible, because neither the processing nor the paused flag
    /// is passed.
    /// </summary>
    private void ResumeProcess()
    {
        SetButtonVisibility(initial: false, processing: false, paused: false, resumed: true);
        _cleanProcessor.Resume();
        ProgressText = "Processing resumed";
    }

    /// <summary>
    /// Returns the screen to idle: stopped view off, timer stopped, step tracker cleared, and the
    /// run's token source disposed and dropped. Feed and counters are left as they are.
    /// </summary>
    private void ResetProcessingState()
    {
        SetButtonVisibility(initial: true);
        IsStoppedView = false;
        IsProcessing = false;
        IsInputEnabled = true;
        StopSyncTimer();
        SyncStep = 0;
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }

    /// <summary>
    /// Clears every per-run sync value. Feed thumbnails are unloaded before the list is cleared,
    /// and the computed texts are raised by hand because they have no setters.
    /// </summary>
    private void ResetSyncState()
    {
        StopSyncTimer();
        SyncStep = 0;
        SyncClassified = 0;
        SyncDuplicatesIgnored = 0;
        SyncErrorCount = 0;
        SyncEtaText = string.Empty;
        SyncRateText = string.Empty;
        SyncSpeedText = string.Empty;
        _syncTotalBytes = 0;
        _syncBytesProcessed = 0;
        _copyPhaseStarted = false;
        _copyStartElapsed = TimeSpan.Zero;
        _estimatedTotalSeconds = 0;
        OnPropertyChanged(nameof(SyncBytesText));
        OnPropertyChanged(nameof(HasByteStats));
        OnPropertyChanged(nameof(SyncMetaText));
        CurrentFileChipText = string.Empty;
        foreach (var item in LiveFeed) item.UnloadThumbnail();
        LiveFeed.Clear();
        YearBars.Clear();
        _yearBarByYear.Clear();
        OnPropertyChanged(nameof(SyncProcessedCount));
        OnPropertyChanged(nameof(SyncTotalSuffix));
    }

    /// <summary>
    /// Blank input on either side never matches. Otherwise both paths are normalized, so "D:\Pics\"
    /// equals "D:\Pics", and compared by platform case rules.
    /// </summary>
    private static bool PathsEqual(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        return string.Equals(NormalizePath(first), NormalizePath(second), PathComparison);
    }

    /// <summary>
    /// Any exception while resolving the paths counts as no overlap.
    /// </summary>
    private static bool PathsOverlap(string first, string second)
    {
        try
        {
            var a = NormalizePath(first);
            var b = NormalizePath(second);
            return string.Equals(a, b, PathComparison) || IsAncestorOf(a, b) || IsAncestorOf(b, a);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the relative path rather than a string prefix. "C:\Photos" to "C:\Photos\2020" gives
    /// "2020" and counts as an ancestor; "C:\A" to "C:\AB" gives "..\AB" and does not. A path on
    /// another drive comes back rooted and also does not.
    /// </summary>
    private static bool IsAncestorOf(string ancestor, string descendant)
    {
        var relative = Path.GetRelativePath(ancestor, descendant);
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// Resolves the path to a full one, falling back to the raw text if that fails, then trims
    /// trailing separators. A bare root such as "C:\" is returned unchanged so it keeps its
    /// separator.
    /// </summary>
    private static string NormalizePath(string path)
    {
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch
        {
            full = path;
        }

        var root = Path.GetPathRoot(full) ?? string.Empty;
        if (full.Length <= root.Length)
            return full;

        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Windows paths compare case-insensitively; other systems compare them ordinally.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// The button reflects the config service's validity, so it is refreshed after every directory
    /// write to that service.
    /// </summary>
    private void UpdateProcessButtonState()
    {
        IsProcessButtonEnabled = _directoryConfigService.IsConfigValid;
        OnPropertyChanged(nameof(StartHintText));
    }

    /// <summary>
    /// What keeps the process button disabled: no existing source folder first, then no library.
    /// </summary>
    public string StartHintText =>
        string.IsNullOrWhiteSpace(InputDirectory) || !Directory.Exists(InputDirectory) ? Loc.OrgSelectSource : Loc.OrgSelectTarget;
}
