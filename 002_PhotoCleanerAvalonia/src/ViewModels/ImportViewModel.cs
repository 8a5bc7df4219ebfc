/*
 * Drives the import page through three states, idle, running and done, held in Status. While idle,
 * dropped or picked paths become source rows: each is listed at once as pending, enumerated and
 * classified in the background, then filtered by the media filter on the UI thread, and a counter
 * of in-flight jobs gates Start until all finish. StartAsync snapshots the ready files, clears the
 * queue and hands them to the import service on the thread pool; progress callbacks are posted
 * back to update counters and a short feed. When the service returns, ApplyResult replaces the
 * live counters with the final numbers and builds the summary. The target-library picker,
 * default-library prompt, filter dialog and toasts are separate pieces of state kept beside the
 * run.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Models;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// The import flow: choose photo sources (folders or loose files), pick a target library
    /// and copy or move them in through <see cref="IImportService"/>. While a run is underway this shows
    /// progress (percent, live destination feed, Stop); once done it shows the result.
    /// </summary>
    public class ImportViewModel : BaseViewModel
    {
        /// <summary>
        /// The live feed holds only this many rows; newer ones are inserted at the top and the
        /// oldest are dropped.
        /// </summary>
        private const int FeedMaxItems = 6;
        /// <summary>
        /// At most this many photo thumbnails appear on the done screen; every further imported
        /// item is folded into one overflow tile that shows the remaining count.
        /// </summary>
        private const int DoneThumbCount = 11;

        private readonly IImportService _importService;
        private readonly ILibraryService _libraryService;
        private readonly ILibraryStatisticsService _libraryStatisticsService;
        private readonly IDialogService _dialogService;
        private readonly IMediaProcessor _mediaProcessor;
        private readonly IDirectoryConfigService _configService;
        private readonly INavigationService _navigationService;

        /// <summary>
        /// Marks the current run. StartAsync keeps its own reference and drops the service's result
        /// when this field has since been replaced or cleared by Reset.
        /// </summary>
        private CancellationTokenSource? _runCts;
        /// <summary>
        /// Belongs to the toast that is showing now; a new toast cancels it so an older timer
        /// cannot hide the newer message.
        /// </summary>
        private CancellationTokenSource? _toastCts;
        /// <summary>
        /// Count of source enumerations still in flight, changed with Interlocked. While above zero
        /// HasPending is true and Start stays disabled.
        /// </summary>
        private int _stagingJobs;
        /// <summary>
        /// Files made ready by enumerations that finished since the last toast. It is summed on the
        /// UI thread and reported in one toast when the job count falls back to zero.
        /// </summary>
        private int _stagedSinceLastToast;
        private ImportMediaFilter _mediaFilter;
        private bool _isMediaFilterDialogVisible;
        /// <summary>
        /// Set only while the filter dialog is open. PromptMediaFilterAsync awaits its task, and
        /// the confirm or cancel command completes it.
        /// </summary>
        private TaskCompletionSource<bool>? _filterDlgTcs;
        /// <summary>
        /// Working copy edited by the dialog's radio buttons. MediaFilter is left unchanged until
        /// the dialog is confirmed.
        /// </summary>
        private ImportMediaFilter _dlgFilter;

        /// <summary>
        /// The services arrive through dependency injection. The constructor creates the commands,
        /// loads the saved media filter and selects an initial target library before the view
        /// binds.
        /// </summary>
        public ImportViewModel(
            IImportService importService,
            ILibraryService libraryService,
            ILibraryStatisticsService libraryStatisticsService,
            IDialogService dialogService,
            IMediaProcessor mediaProcessor,
            IDirectoryConfigService configService,
            INavigationService navigationService)
        {
            _importService = importService;
            _libraryService = libraryService;
            _libraryStatisticsService = libraryStatisticsService;
            _dialogService = dialogService;
            _mediaProcessor = mediaProcessor;
            _configService = configService;
            _navigationService = navigationService;

            ChooseFilesCommand = new AsyncRelayCommand(ChooseFilesAsync);
            ChooseFolderCommand = new AsyncRelayCommand(ChooseFolderAsync);
            ClearSourcesCommand = new RelayCommand(ClearSources);
            // Start is enabled only while CanStart holds. Every change to its inputs must call
            // StartCommand.NotifyCanExecuteChanged, which NotifyStagingChanged and ChooseLibrary
            // do.
            StartCommand = new AsyncRelayCommand(StartAsync, () => CanStart);
            StopCommand = new RelayCommand(Stop);
            ResetCommand = new RelayCommand(Reset);
            ViewInLibraryCommand = new RelayCommand(ViewInLibrary);
            ToggleLibraryPickerCommand = new RelayCommand(() => IsLibraryPickerOpen = !IsLibraryPickerOpen);
            // The picker is closed before leaving so it is not still open when the user returns to
            // this page.
            ManageLibrariesCommand = new RelayCommand(() =>
            {
                IsLibraryPickerOpen = false;
                _navigationService.NavigateTo("DirectoryStats");            
            });
            SubmitNewDirectoryCommand = new RelayCommand(SubmitNewDirectory);
            ConfirmYesCommand = new RelayCommand(ConfirmYes);
            ConfirmNoCommand = new RelayCommand(ConfirmNo);
            SetModeCopyCommand = new RelayCommand(() => Mode = ImportMode.Copy);
            SetModeMoveCommand = new RelayCommand(() => Mode = ImportMode.Move);
            FilterDlgConfirmCommand = new RelayCommand(ConfirmMediaFilterDialog);
            FilterDlgCancelCommand = new RelayCommand(CancelMediaFilterDialog);

            // If there are no saved settings, or the setting is unset, every media kind is
            // imported.
            _mediaFilter = _configService.GetApplicationSettings()?.ImportMediaFilter ?? ImportMediaFilter.All;
            // Must run after the services are assigned, because it reads the libraries and their
            // statistics to choose the starting target.
            RebuildLibraryOptions();

            // Recompute localized derived text when the language changes.
            LocalizationManager.Instance.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(QueueSummary));
                OnPropertyChanged(nameof(StartText));
                OnPropertyChanged(nameof(RunSourceName));
                OnPropertyChanged(nameof(NowLabel));
                OnPropertyChanged(nameof(BadgeText));
            };
        }

        // ---------- Media filter (persisted in the application settings) ----------

        public ImportMediaFilter MediaFilter
        {
            get => _mediaFilter;
            set
            {
                // SetProperty returns false when the value is unchanged, so picking the same
                // filter again neither saves settings nor filters the queue again.
                if (!SetProperty(ref _mediaFilter, value)) return;
                var settings = _configService.GetApplicationSettings();
                if (settings != null)
                {
                    settings.ImportMediaFilter = value;
                    _configService.SaveApplicationSettings(settings);
                }
                // The sources are copied with ToList because rows can be removed during the loop.
                // Pending rows are skipped here; EnumerateSourceAsync applies the current filter
                // to them once they complete.
                foreach (var source in Sources.Where(s => !s.IsPending).ToList())
                {
                    source.ApplyFilter(value);
                    // A row that the new filter empties is dropped. For example, a folder holding
                    // only videos disappears when Photo is chosen.
                    if (source.Files.Count == 0)
                        Sources.Remove(source);
                }
                NotifyStagingChanged();
            }
        }

        public bool IsMediaFilterDialogVisible
        {
            get => _isMediaFilterDialogVisible;
            set => SetProperty(ref _isMediaFilterDialogVisible, value);
        }

        // Dialog-local filter: bound to radios in the dialog, applied to MediaFilter on confirm.
        public bool DlgFilterAll
        {
            // The setter ignores false because a radio group writes false to the button being
            // deselected; only the button turned on changes the value.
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

        private void SetDlgFilter(ImportMediaFilter filter)
        {
            // Returning early on the same value avoids raising three change notifications for
            // nothing.
            if (_dlgFilter == filter) return;
            _dlgFilter = filter;
            OnPropertyChanged(nameof(DlgFilterAll));
            OnPropertyChanged(nameof(DlgFilterPhoto));
            OnPropertyChanged(nameof(DlgFilterVideo));
        }

        /// <summary>Shows the filter picker. Returns <c>false</c> if the user cancels; on confirm sets
        /// <see cref="MediaFilter"/> (applied live) and returns <c>true</c>.</summary>
        private async Task<bool> PromptMediaFilterAsync()
        {
            // Starts the dialog from the filter in effect, then raises all three radio properties
            // so the buttons show that state.
            _dlgFilter = MediaFilter;
            OnPropertyChanged(nameof(DlgFilterAll));
            OnPropertyChanged(nameof(DlgFilterPhoto));
            OnPropertyChanged(nameof(DlgFilterVideo));
            _filterDlgTcs = new TaskCompletionSource<bool>();
            IsMediaFilterDialogVisible = true;
            // The await yields to the UI until the confirm or cancel command completes the task.
            // The dialog is hidden whichever answer comes back.
            var confirmed = await _filterDlgTcs.Task;
            _filterDlgTcs = null;
            IsMediaFilterDialogVisible = false;
            if (!confirmed) return false;
            // Goes through the property setter, so a confirmed choice is saved and applied to the
            // queued sources right away.
            MediaFilter = _dlgFilter;
            return true;
        }

        /// <summary>
        /// TrySetResult and the null check make a second click, or a click with no dialog open, do
        /// nothing.
        /// </summary>
        private void ConfirmMediaFilterDialog() => _filterDlgTcs?.TrySetResult(true);
        private void CancelMediaFilterDialog() => _filterDlgTcs?.TrySetResult(false);

        // ---------- Mode (copy / move) ----------

        private ImportMode _mode;
        public ImportMode Mode
        {
            get => _mode;
            // NowLabel is raised as well because its copying or moving wording depends on the
            // mode.
            set { if (SetProperty(ref _mode, value)) { OnPropertyChanged(nameof(IsModeCopy)); OnPropertyChanged(nameof(IsModeMove)); OnPropertyChanged(nameof(NowLabel)); } }
        }
        public bool IsModeCopy => Mode == ImportMode.Copy;
        public bool IsModeMove => Mode == ImportMode.Move;

        // ---------- Status & lifecycle ----------

        private ImportRunStatus _status;
        public ImportRunStatus Status
        {
            get => _status;
            private set
            {
                // Every property derived from the status is raised together so the idle, running
                // and done panels and the badge switch in one step.
                if (SetProperty(ref _status, value))
                {
                    OnPropertyChanged(nameof(IsIdle));
                    OnPropertyChanged(nameof(IsRunning));
                    OnPropertyChanged(nameof(IsDone));
                    OnPropertyChanged(nameof(BadgeText));
                    OnPropertyChanged(nameof(BadgeIsCheck));
                    OnPropertyChanged(nameof(HasBadge));
                }
            }
        }
        public bool IsIdle => Status == ImportRunStatus.Idle;
        public bool IsRunning => Status == ImportRunStatus.Running;
        public bool IsDone => Status == ImportRunStatus.Done;

        private bool _isDragging;
        /// <summary>True while files are being dragged over the window (page-wide drop feedback).</summary>
        public bool IsDragging
        {
            get => _isDragging;
            set { if (SetProperty(ref _isDragging, value)) OnPropertyChanged(nameof(DropZoneTitle)); }
        }

        private bool _isDropZoneHot;
        /// <summary>True while dragged files hover directly over the drop zone card itself.</summary>
        public bool IsDropZoneHot
        {
            get => _isDropZoneHot;
            set { if (SetProperty(ref _isDropZoneHot, value)) OnPropertyChanged(nameof(DropZoneTitle)); }
        }

        /// <summary>
        /// The hot drop zone takes precedence. Otherwise the title invites more files once
        /// something is queued, and shows the first-drop text when nothing is.
        /// </summary>
        public string DropZoneTitle => IsDropZoneHot ? Loc.ImportDropRelease : (HasSources ? Loc.ImportDropMore : Loc.ImportDropTitle);

        // ---------- Staging (queued sources, web-upload style) ----------

        /// <summary>Queued sources not yet imported — accumulated across drops/picks until "Import N files".</summary>
        public ObservableCollection<ImportSourceViewModel> Sources { get; } = new ObservableCollection<ImportSourceViewModel>();

        public bool HasSources => Sources.Count > 0;
        /// <summary>
        /// True while any enumeration job is running or any row is still pending, so a source that
        /// is queued but not ready also blocks Start.
        /// </summary>
        public bool HasPending => _stagingJobs > 0 || Sources.Any(s => s.IsPending);

        /// <summary>Sum of every ready (non-pending) source — the "Import N files" count.</summary>
        public int StagedFileCount => Sources.Where(s => !s.IsPending).Sum(s => s.Files.Count);
        /// <summary>
        /// Pending rows are left out, so the size covers only files whose classification has
        /// finished.
        /// </summary>
        public long StagedBytes => Sources.Where(s => !s.IsPending).Sum(s => s.Bytes);

        /// <summary>"N files · size" label under the queue list, or "" when nothing is ready yet.</summary>
        public string QueueSummary
        {
            get
            {
                var n = StagedFileCount;
                // Zero ready files gives an empty label. One file gives the singular word, for
                // example "1 file · size", and larger counts use the plural word.
                return n == 0 ? string.Empty : $"{n} {(n == 1 ? Loc.ImportFileOne : Loc.ImportFileMany)} · {LibraryViewModel.FormatSize(StagedBytes)}";
            }
        }

        /// <summary>Queues the paths dropped/picked (folders and/or files) for preparation. Bases each
        /// folder queue on itself, and folds every loose file into a single "Loose files" queue of its own.</summary>
        public void AddPaths(IEnumerable<string> paths)
        {
            // Paths dropped during a run are ignored. After a finished run, Reset returns the page
            // to idle so the new paths start a fresh queue.
            if (Status == ImportRunStatus.Running) return;
            if (Status == ImportRunStatus.Done) Reset();

            // Blank paths are removed, and Distinct compares whole strings exactly, so two
            // spellings of the same folder both stay.
            var all = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
            if (all.Count == 0) return;

            var looseFiles = new List<string>();
            foreach (var path in all)
            {
                // Each folder gets its own row, while every plain file from this call goes into
                // one shared loose-files row. A path that is neither is skipped silently.
                if (Directory.Exists(path))
                {
                    var row = new ImportSourceViewModel(ImportSourceKind.Folder,
                        System.IO.Path.GetFileName(path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : path,
                        RemoveSource);
                    Sources.Add(row);
                    // Runs without being awaited. The row is already in Sources as pending, so the
                    // UI shows it at once, and the job fills it in later.
                    _ = EnumerateSourceAsync(row, () => ImportFileClassifier.EnumerateFolderAsync(path));
                }
                else if (File.Exists(path))
                {
                    looseFiles.Add(path);
                }
            }

            if (looseFiles.Count > 0)
            {
                // The loose-file list is copied into a local that the enumeration lambda captures.
                var files = looseFiles;
                var row = new ImportSourceViewModel(ImportSourceKind.LooseFiles, Loc.ImportLooseFiles, RemoveSource);
                Sources.Add(row);
                // The files are already known, so the enumeration returns them at once and only
                // classification does work.
                _ = EnumerateSourceAsync(row, () => Task.FromResult<IReadOnlyList<string>>(files));
            }

            // Raised now so the new pending rows count toward HasSources and disable Start before
            // any job finishes.
            NotifyStagingChanged();
        }

        private void RemoveSource(ImportSourceViewModel source)
        {
            Sources.Remove(source);
            NotifyStagingChanged();
        }

        private void ClearSources()
        {
            Sources.Clear();
            NotifyStagingChanged();
        }

        private void NotifyStagingChanged()
        {
            OnPropertyChanged(nameof(HasSources));
            OnPropertyChanged(nameof(QueueSummary));
            OnPropertyChanged(nameof(StagedFileCount));
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(HasBadge));
            OnPropertyChanged(nameof(DropZoneTitle));
            StartCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Turns a row's raw paths into classified media. The paths are enumerated, classified on
        /// the thread pool, and the result is written to the row on the UI thread, where the row is
        /// removed if it ends up empty or enumeration fails.
        /// </summary>
        private async Task EnumerateSourceAsync(ImportSourceViewModel row,
            Func<Task<IReadOnlyList<string>>> enumerate)
        {
            // The counter is raised before the first await so HasPending is already true when
            // AddPaths returns.
            Interlocked.Increment(ref _stagingJobs);
            OnPropertyChanged(nameof(HasPending));
            try
            {
                var paths = await enumerate();
                // Classification goes to the thread pool because it uses the media processor on
                // every file and would otherwise stall the UI.
                var result = await Task.Run(() => ImportFileClassifier.Classify(paths, _mediaProcessor));
                // Sources and the row are changed only on the UI thread, which is also where the
                // toast counter is updated.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!Sources.Contains(row)) return; // removed before it finished
                    // A source with no media file is removed rather than shown as an empty row.
                    if (result.Files.Count == 0)
                    {
                        Sources.Remove(row);
                        return;
                    }
                    row.Complete(result.Files, result.SkippedCount, result.SkippedExtensions, result.Thumbnails);
                    // The filter is read here, at completion, so a filter change made while the
                    // job ran still applies to this row.
                    row.ApplyFilter(MediaFilter);
                    if (row.Files.Count == 0) { Sources.Remove(row); return; }
                    _stagedSinceLastToast += row.Files.Count;
                });
            }
            catch
            {
                // An enumeration or classification error removes the row and is not reported
                // separately; the closing toast reports it as nothing added when no other files
                // arrived.
                await Dispatcher.UIThread.InvokeAsync(() => Sources.Remove(row));
            }
            finally
            {
                // Only the last job to finish reports. For example, two folders dropped together
                // that yield 40 and 2 files produce one toast for 42 files, and a drop that yields
                // none gives the warning toast.
                if (Interlocked.Decrement(ref _stagingJobs) == 0)
                {
                    var total = _stagedSinceLastToast;
                    _stagedSinceLastToast = 0;
                    NotifyStagingChanged();
                    OnPropertyChanged(nameof(HasPending));
                    if (total > 0)
                        ShowToast(string.Format(Loc.ImportToastAddedFormat, $"{total} {(total == 1 ? Loc.ImportFileOne : Loc.ImportFileMany)}"), false);
                    else
                        ShowToast(Loc.ImportToastNothing, true);
                }
            }
        }

        // ---------- Target library ----------

        private bool _isLibraryPickerOpen;
        public bool IsLibraryPickerOpen
        {
            get => _isLibraryPickerOpen;
            set
            {
                // Closing the picker clears the search text, which rebuilds the list in full for
                // the next time it opens.
                if (SetProperty(ref _isLibraryPickerOpen, value) && !value)
                    LibraryFilterText = string.Empty;
            }
        }

        private string _libraryFilterText = string.Empty;
        /// <summary>Live substring filter for the expanded picker list (matches display name or path).</summary>
        public string LibraryFilterText
        {
            get => _libraryFilterText;
            set { if (SetProperty(ref _libraryFilterText, value)) ApplyLibraryFilter(); }
        }

        /// <summary>All known library rows (unfiltered). <see cref="LibraryOptions"/> is the visible subset.</summary>
        private readonly List<LibraryPickerItemViewModel> _allLibraryOptions = new();
        public ObservableCollection<LibraryPickerItemViewModel> LibraryOptions { get; } = new();

        /// <summary>
        /// Rebuilds the visible list from the full list each time. The match is a case-insensitive
        /// substring test on display name or path, and a blank or whitespace filter shows every
        /// library.
        /// </summary>
        private void ApplyLibraryFilter()
        {
            LibraryOptions.Clear();
            var filter = LibraryFilterText.Trim();
            foreach (var option in _allLibraryOptions)
            {
                if (filter.Length == 0
                    || option.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || option.Path.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    LibraryOptions.Add(option);
            }
        }

        private string _targetLibraryId = string.Empty;
        public string TargetLibraryId
        {
            get => _targetLibraryId;
            set
            {
                // SetProperty stores the new id before ChooseLibrary runs, so ChooseLibrary finds
                // the previous id equal to the new one. Selection made through this setter touches
                // and highlights the library but never opens the default prompt.
                if (SetProperty(ref _targetLibraryId, value))
                {
                    var selected = _libraryService.FindById(value);
                    if (selected != null) ChooseLibrary(selected);
                }
            }
        }

        /// <summary>
        /// Looked up on every read, so a library removed from the service makes this null and turns
        /// CanStart false.
        /// </summary>
        public LibraryEntry? TargetLibrary => _libraryService.FindById(_targetLibraryId);
        public string TargetDisplayName
        {
            get
            {
                var lib = TargetLibrary;
                if (lib == null) return Loc.LibEmpty;
                // A library without a name is shown under a name derived from its folder path.
                return string.IsNullOrWhiteSpace(lib.Name)
                    ? LibraryPickerItemViewModel.GetDisplayName(lib.DirectoryPath)
                    : lib.Name;
            }
        }
        public string TargetPath => TargetLibrary?.DirectoryPath ?? string.Empty;
        /// <summary>
        /// True when the target is the library with the latest import run, which is recorded in
        /// _lastImportLibraryId by RebuildLibraryOptions and ApplyResult.
        /// </summary>
        public bool IsTargetLastImport => _lastImportLibraryId != null && _lastImportLibraryId == _targetLibraryId;
        public bool IsTargetDefault
        {
            get
            {
                var lib = TargetLibrary;
                var def = _libraryService.DefaultLibrary;
                // Compared by id, and false when there is no target or no default.
                return lib != null && def != null && def.Id == lib.Id;
            }
        }
        public bool IsTargetDefaultAuto => IsTargetDefault && _libraryService.IsDefaultAuto;

        public string DefaultBadgeText => IsTargetDefaultAuto ? (Loc.LibDefault + " · " + Loc.LibAuto) : Loc.LibDefault;

        private string _newDirectoryText = string.Empty;
        public string NewDirectoryText
        {
            get => _newDirectoryText;
            set => SetProperty(ref _newDirectoryText, value);
        }

        private bool _newLibraryPool;
        public bool NewLibraryPool
        {
            get => _newLibraryPool;
            set { if (SetProperty(ref _newLibraryPool, value)) OnPropertyChanged(nameof(NewLibraryByDate)); }
        }
        /// <summary>
        /// The inverse of NewLibraryPool, made for a radio pair; writing false is ignored, as with
        /// the filter radios.
        /// </summary>
        public bool NewLibraryByDate
        {
            get => !_newLibraryPool;
            set { if (value) NewLibraryPool = false; }
        }

        // ---------- Confirm-default dialog ----------

        private bool _isConfirmDialogVisible;
        public bool IsConfirmDialogVisible
        {
            get => _isConfirmDialogVisible;
            set => SetProperty(ref _isConfirmDialogVisible, value);
        }

        private bool _isConfirmDialogFirstUse;
        public bool IsConfirmDialogFirstUse
        {
            get => _isConfirmDialogFirstUse;
            set => SetProperty(ref _isConfirmDialogFirstUse, value);
        }

        private string _confirmChosenName = string.Empty;
        public string ConfirmChosenName
        {
            get => _confirmChosenName;
            set { if (SetProperty(ref _confirmChosenName, value)) OnPropertyChanged(nameof(ConfirmChangeMessage)); }
        }

        private string _confirmChosenPath = string.Empty;
        public string ConfirmChosenPath
        {
            get => _confirmChosenPath;
            set => SetProperty(ref _confirmChosenPath, value);
        }

        private string _confirmCurrentName = string.Empty;
        public string ConfirmCurrentName
        {
            get => _confirmCurrentName;
            set => SetProperty(ref _confirmCurrentName, value);
        }

        private string _confirmCurrentPath = string.Empty;
        public string ConfirmCurrentPath
        {
            get => _confirmCurrentPath;
            set => SetProperty(ref _confirmCurrentPath, value);
        }

        private bool _confirmDontAskAgain;
        public bool ConfirmDontAskAgain
        {
            get => _confirmDontAskAgain;
            set => SetProperty(ref _confirmDontAskAgain, value);
        }

        /// <summary>
        /// Holds the library the confirm dialog is asking about until the user answers yes or no.
        /// </summary>
        private LibraryEntry? _pendingConfirmLibrary;

        /// <summary>
        /// Formats the message with ConfirmChosenName, whose setter raises this one too.
        /// </summary>
        public string ConfirmChangeMessage =>
            string.Format(Loc.LibChangeDefaultMessageFormat, ConfirmChosenName);

        /// <summary>
        /// Rebuilds the picker rows from the library service and marks which one is default and
        /// which received the last import. The target is chosen here only when none is set, and
        /// every target property is then raised so the view reflects the rebuilt state.
        /// </summary>
        private void RebuildLibraryOptions()
        {
            var currentDefaultId = _libraryService.DefaultLibrary?.Id;
            var isAuto = _libraryService.IsDefaultAuto;
            _lastImportLibraryId = FindLastImportLibrary()?.Id;

            _allLibraryOptions.Clear();
            foreach (var lib in _libraryService.Libraries)
            {
                _allLibraryOptions.Add(new LibraryPickerItemViewModel(
                    lib,
                    isDefault: lib.Id == currentDefaultId,
                    isAutoDefault: isAuto,
                    select: OnLibraryPicked,
                    isLastImport: lib.Id == _lastImportLibraryId));
            }
            ApplyLibraryFilter();

            // An existing target is kept, so rebuilding after a default change or a new library
            // does not move the user's selection.
            if (string.IsNullOrEmpty(_targetLibraryId))
            {
                // Default to whichever library the user last imported into; fall back to the
                // designated default, then the most recently used library.
                var suggested = FindLastImportLibrary()
                    ?? _libraryService.DefaultLibrary
                    ?? _libraryService.GetMostRecentlyUsed();
                if (suggested != null)
                    _targetLibraryId = suggested.Id;
            }

            // Each row is built with its flags already set, but these two calls also bring the
            // visible rows and the target's highlight in line with the chosen id.
            RefreshLastImportFlags();
            UpdateLibrarySelection();
            OnPropertyChanged(nameof(TargetDisplayName));
            OnPropertyChanged(nameof(TargetPath));
            OnPropertyChanged(nameof(IsTargetLastImport));
            OnPropertyChanged(nameof(IsTargetDefault));
            OnPropertyChanged(nameof(IsTargetDefaultAuto));
            OnPropertyChanged(nameof(DefaultBadgeText));
            OnPropertyChanged(nameof(StartText));
        }

        /// <summary>
        /// Loads the saved statistics of every library and returns the one with the latest
        /// LastRunDate. A library with no recorded run never wins (its unsaved statistics carry
        /// the current time), and the first of two equal dates is kept. With no runs at all the
        /// result is null.
        /// </summary>
        private LibraryEntry? FindLastImportLibrary()
        {
            LibraryEntry? winner = null;
            var newest = DateTime.MinValue;
            foreach (var lib in _libraryService.Libraries)
            {
                var stats = _libraryStatisticsService.LoadLibraryStatistics(lib.Id);
                if (stats.TotalRuns > 0 && stats.LastRunDate > newest)
                {
                    newest = stats.LastRunDate;
                    winner = lib;
                }
            }
            return winner;
        }

        private void RefreshLastImportFlags()
        {
            // Only the visible, filtered rows are updated here; hidden rows get the right flag
            // when ApplyLibraryFilter next copies them from the full list.
            foreach (var opt in LibraryOptions)
                opt.IsLastImport = opt.Id == _lastImportLibraryId;
            OnPropertyChanged(nameof(IsTargetLastImport));
        }

        private void UpdateLibrarySelection()
        {
            // Trailing separators are trimmed and case is ignored, so "D:\Photos\" and "d:\photos"
            // mark the same row as selected.
            var selectedPath = TargetLibrary?.DirectoryPath.TrimEnd('\\', '/') ?? string.Empty;
            foreach (var opt in LibraryOptions)
                opt.IsSelected = string.Equals(opt.Path.TrimEnd('\\', '/'), selectedPath, StringComparison.OrdinalIgnoreCase);
        }

        private void OnLibraryPicked(LibraryPickerItemViewModel item)
        {
            var library = _libraryService.FindById(item.Id);
            // A row whose library has been removed from the service does nothing.
            if (library == null) return;
            IsLibraryPickerOpen = false;
            ChooseLibrary(library);
        }

        /// <summary>
        /// Makes the library the import target. Touches the library, and — if a different library was already designated
        /// default (or this is the first selection and the user hasn't been asked yet) — prompts whether to
        /// promote it to default.
        /// </summary>
        private void ChooseLibrary(LibraryEntry library)
        {
            // The previous id is read before the field changes so the later check can tell a
            // reselection from a real change.
            var previousId = _targetLibraryId;
            // Touch is called on every selection, even a reselection, which feeds the service's
            // most-recently-used order that RebuildLibraryOptions falls back on.
            _libraryService.Touch(library.Id);
            _targetLibraryId = library.Id;
            OnPropertyChanged(nameof(TargetLibraryId));
            OnPropertyChanged(nameof(TargetLibrary));
            OnPropertyChanged(nameof(TargetDisplayName));
            OnPropertyChanged(nameof(TargetPath));
            OnPropertyChanged(nameof(IsTargetLastImport));
            OnPropertyChanged(nameof(IsTargetDefault));
            OnPropertyChanged(nameof(IsTargetDefaultAuto));
            OnPropertyChanged(nameof(DefaultBadgeText));
            OnPropertyChanged(nameof(StartText));
            OnPropertyChanged(nameof(CanStart));
            UpdateLibrarySelection();
            StartCommand.NotifyCanExecuteChanged();

            // Choosing the library that is already the target never opens the prompt.
            if (previousId == library.Id) return;

            // Until the first prompt has been answered, any change of target asks whether to make
            // it the default, whatever the default is now.
            if (!_libraryService.HasAnsweredDefaultPrompt)
            {
                _pendingConfirmLibrary = library;
                IsConfirmDialogFirstUse = true;
                ConfirmChosenName = library.Name;
                ConfirmChosenPath = library.DirectoryPath;
                ConfirmDontAskAgain = false;
                IsConfirmDialogVisible = true;
            }
            else if (_libraryService.AskToChangeDefault)
            {
                var existingDefault = _libraryService.DefaultLibrary;
                if (existingDefault != null && existingDefault.Id != library.Id)
                {
                    _pendingConfirmLibrary = library;
                    IsConfirmDialogFirstUse = false;
                    ConfirmChosenName = library.Name;
                    ConfirmChosenPath = library.DirectoryPath;
                    ConfirmCurrentName = existingDefault.Name;
                    ConfirmCurrentPath = existingDefault.DirectoryPath;
                    ConfirmDontAskAgain = false;
                    IsConfirmDialogVisible = true;
                }
            }
        }

        /// <summary>
        /// Yes makes the pending library the default, confirms it with a toast, then rebuilds the
        /// picker so the default badges move to the new row.
        /// </summary>
        private void ConfirmYes()
        {
            IsConfirmDialogVisible = false;
            var pending = _pendingConfirmLibrary;
            if (pending == null) return;
            _libraryService.SetDefault(pending.Id);
            ShowToast(string.Format(Loc.LibDefaultToastFormat, pending.Name), false);
            _pendingConfirmLibrary = null;
            RebuildLibraryOptions();
        }

        private void ConfirmNo()
        {
            IsConfirmDialogVisible = false;
            // No on the first-use prompt records that it was answered, so later prompts go to the
            // change-default branch. No with "don't ask again" turns that branch off for good.
            if (IsConfirmDialogFirstUse) _libraryService.MarkDefaultPromptAnswered();
            else if (ConfirmDontAskAgain) _libraryService.AskToChangeDefault = false;
            _pendingConfirmLibrary = null;
        }

        /// <summary>
        /// Adds a library from the typed path using the chosen layout. A path the service already
        /// knows only shows a toast and leaves the target as it was. A new library is added to the
        /// picker and selected, which can open the default prompt.
        /// </summary>
        private void SubmitNewDirectory()
        {
            var path = NewDirectoryText.Trim();
            if (path.Length == 0) return;
            NewDirectoryText = string.Empty;
            // Pool layout when the pool radio is set, otherwise by date.
            var layout = _newLibraryPool ? LibraryLayout.Pool : LibraryLayout.ByDate;
            var lib = _libraryService.AddOrGet(path, out var isNew, layout);
            IsLibraryPickerOpen = false;
            if (!isNew)
            {
                ShowToast(string.Format(Loc.LibExistsToastFormat, lib.Name), false);
                return;
            }
            RebuildLibraryOptions();
            ChooseLibrary(lib);
        }

        private async Task ChooseFilesAsync()
        {
            var files = await _dialogService.PickMediaFilesAsync(Loc.ImportChooseFiles);
            // A cancelled picker returns an empty list, which adds nothing.
            if (files.Count > 0) AddPaths(files);
        }

        private async Task ChooseFolderAsync()
        {
            var folders = await _dialogService.PickFoldersAsync(Loc.ImportChooseFolder);
            if (folders.Count > 0) AddPaths(folders);
        }

        /// <summary>
        /// Shows a toast for 3.6 seconds. Each call cancels the previous timer, so only the newest
        /// toast hides the panel; a cancelled delay throws TaskCanceledException, which is caught
        /// and ignored.
        /// </summary>
        private async void ShowToast(string text, bool isWarning)
        {
            _toastCts?.Cancel();
            var cts = new CancellationTokenSource();
            _toastCts = cts;

            ToastText = text;
            ToastIsWarning = isWarning;
            IsToastVisible = true;

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3.6), cts.Token);
                // Checked again after the delay as well.
                if (!cts.IsCancellationRequested)
                    IsToastVisible = false;
            }
            catch (TaskCanceledException) { }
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

        private bool _toastIsWarning;
        public bool ToastIsWarning
        {
            get => _toastIsWarning;
            set => SetProperty(ref _toastIsWarning, value);
        }

        // ---------- Running progress ----------

        private int _total;
        private int _processed;
        private int _imported;
        private int _duplicates;
        private long _importedBytes;
        private bool _stopped;
        private bool _stopRequested;
        private Stopwatch? _runWatch;
        private DateTime _endedAt;
        private int _failed;
        private int _notProcessed;
        private bool _resultSeen;
        private DateTime _runStartedAt;
        private string? _lastImportLibraryId;
        private string _runLibraryName = string.Empty;
        private string _runLibraryPath = string.Empty;
        private string _runSourceName = string.Empty;

        public string RunSourceSummary { get; private set; } = string.Empty;
        public ObservableCollection<SyncFeedItemViewModel> Feed { get; } = new ObservableCollection<SyncFeedItemViewModel>();
        public ObservableCollection<ImportDoneThumbViewModel> DoneThumbs { get; } = new ObservableCollection<ImportDoneThumbViewModel>();

        /// <summary>
        /// Requires idle status, at least one ready file, no enumeration still running and a target
        /// library that exists.
        /// </summary>
        public bool CanStart => IsIdle && StagedFileCount > 0 && !HasPending && TargetLibrary != null;
        public string StartText =>
            string.Format(Loc.ImportStartFormat, TargetDisplayName);

        public int RunTotal => _total;
        public int RunProcessed => _processed;
        public int RunImported => _imported;
        public int RunDuplicates => _duplicates;
        public bool RunStopped => _stopped;

        /// <summary>
        /// Percent of files processed, for example 30 of 120 gives 25. It is 0 before the total is
        /// known.
        /// </summary>
        public double ProgressValue => _total > 0 ? _processed * 100.0 / _total : 0;
        public string PercentText => $"{ProgressValue:F0} %";
        public string LeftText
        {
            get
            {
                var left = _total - _processed;
                var text = string.Format(Loc.ImportLeftFormat, left);
                var watch = _runWatch;
                if (watch != null && _processed > 0 && left > 0)
                {
                    // Remaining time is elapsed time multiplied by the ratio of files left to
                    // files done. For example, 40 seconds for 10 files with 30 left gives 120
                    // seconds, shown as "~02:00". There is no estimate before the first file or
                    // after the last.
                    var eta = TimeSpan.FromMilliseconds(watch.ElapsedMilliseconds * (double)left / _processed);
                    text += $" · ~{eta:mm\\:ss}";
                }
                return text;
            }
        }

        private string _currentFile = string.Empty;
        public string CurrentFile
        {
            get => _currentFile;
            private set { if (SetProperty(ref _currentFile, value)) OnPropertyChanged(nameof(HasCurrentFile)); }
        }

        private string _currentDestination = string.Empty;
        public string CurrentDestination
        {
            get => _currentDestination;
            private set => SetProperty(ref _currentDestination, value);
        }

        public bool HasCurrentFile => CurrentFile.Length > 0;
        /// <summary>
        /// Follows the mode, so the running panel reads moving when the files are being moved.
        /// </summary>
        public string NowLabel => IsModeMove ? Loc.ImportNowMoving : Loc.ImportNowCopying;
        public string RunLibraryName => _runLibraryName;
        public string RunLibraryPath => _runLibraryPath;
        public string RunSourceName => _runSourceName;
        public bool RunSourceIsFolder { get; private set; }

        /// <summary>
        /// Duplicates are added to the feed legend only once there is at least one.
        /// </summary>
        public string FeedSummary =>
            $"{Loc.ImportLegendImported} {_imported}" + (_duplicates > 0 ? $" · {Loc.ImportLegendDuplicates} {_duplicates}" : "");

        // ---------- Commands ----------

        public ICommand ChooseFilesCommand { get; }
        public ICommand ChooseFolderCommand { get; }
        public ICommand ClearSourcesCommand { get; }
        public AsyncRelayCommand StartCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand ViewInLibraryCommand { get; }
        public ICommand ToggleLibraryPickerCommand { get; }
        public ICommand ManageLibrariesCommand { get; }
        public ICommand SubmitNewDirectoryCommand { get; }
        public ICommand ConfirmYesCommand { get; }
        public ICommand ConfirmNoCommand { get; }
        public ICommand SetModeCopyCommand { get; }
        public ICommand SetModeMoveCommand { get; }
        public ICommand FilterDlgConfirmCommand { get; }
        public ICommand FilterDlgCancelCommand { get; }

        // ---------- Actions ----------

        private async Task StartAsync()
        {
            // CanStart is checked again because the command can run after its state changed, and
            // the library is read once so the same entry is used for the whole run.
            var library = TargetLibrary;
            if (!CanStart || library == null) return;

            // The filter dialog opens before every run. Cancel stops here with the queue
            // unchanged; confirm may apply a new filter, which can remove rows.
            if (!await PromptMediaFilterAsync()) return;

            // Read after the dialog so the confirmed filter has been applied. If it leaves
            // nothing, a warning toast is shown and no run starts.
            var files = Sources.Where(s => !s.IsPending).SelectMany(s => s.Files).ToList();
            if (files.Count == 0)
            {
                ShowToast(Loc.ImportToastNothing, true);
                return;
            }

            var sources = Sources.Where(s => !s.IsPending && s.Files.Count > 0)
                .Select(s => (s.Kind, s.Name)).ToList();

            _runLibraryName = TargetDisplayName;
            _runLibraryPath = library.DirectoryPath;
            // One source is shown by its name; several are shown as a formatted count of sources.
            _runSourceName = sources.Count == 1 ? sources[0].Name
                : string.Format(Loc.ImportSourcesFormat, sources.Count);
            // The folder icon is used for several sources and for a single folder; only a lone
            // loose-files row counts as files.
            RunSourceIsFolder = sources.Count != 1 || sources[0].Kind == ImportSourceKind.Folder;
            // The queue label is copied before Sources is cleared below, which would otherwise
            // empty it.
            RunSourceSummary = QueueSummary;
            OnPropertyChanged(nameof(RunLibraryName));
            OnPropertyChanged(nameof(RunLibraryPath));
            OnPropertyChanged(nameof(RunSourceName));
            OnPropertyChanged(nameof(RunSourceSummary));
            OnPropertyChanged(nameof(RunSourceIsFolder));
            _total = files.Count;
            OnPropertyChanged(nameof(RunTotal));
            // Counters are reset before Status becomes Running, so the progress bindings start at
            // zero and not at the previous run.
            _processed = _imported = _duplicates = 0;
            _importedBytes = 0;
            _stopped = false;
            _endedAt = default;
            CurrentFile = string.Empty;
            CurrentDestination = string.Empty;
            Feed.Clear();
            DoneThumbs.Clear();
            _runWatch = Stopwatch.StartNew();
            _runStartedAt = DateTime.Now;
            // The queue is emptied at the start of the run; the files to import are already held
            // in the local list.
            Sources.Clear();
            NotifyStagingChanged();
            Status = ImportRunStatus.Running;

            _runCts?.Cancel();
            // Cancels any earlier token and keeps a local reference to the new one for the
            // stale-result checks below.
            var runCts = _runCts = new CancellationTokenSource();
            var staged = files.Select(f => f.Path).ToList();
            var libraryPath = library.DirectoryPath;
            // Mode is read once here, so switching mode during the run does not change it.
            var move = Mode == ImportMode.Move;

            ImportRunResult result;
            try
            {
                // Task.Run starts the service from the thread pool; its progress reaches the UI
                // only through OnFileProgressAsync.
                result = await Task.Run(() => _importService.ImportAsync(staged, libraryPath, move, OnFileProgressAsync, runCts.Token));
            }
            catch (Exception ex)
            {
                _runWatch.Stop();
                _endedAt = DateTime.Now;
                // A stale run was reset or replaced while in flight, so its outcome is dropped and
                // the page keeps its current state.
                if (!ReferenceEquals(_runCts, runCts)) return;
                // Built from the counters that progress reached. For example, 100 staged with 37
                // processed gives 63 failed, and the run is marked stopped.
                result = new ImportRunResult
                {
                    Total = staged.Count,
                    Processed = _processed,
                    Imported = _imported,
                    Duplicates = _duplicates,
                    Failed = staged.Count - _processed,
                    Stopped = true
                };
                ShowToast(string.Format(Loc.ImportRunErrorFormat, ex.Message), true);
                ApplyResult(result);
                return;
            }

            _runWatch.Stop();
            _endedAt = DateTime.Now;
            if (!ReferenceEquals(_runCts, runCts)) return;
            ApplyResult(result);
        }

        /// <summary>
        /// Called by the import service for each file. It posts the update to the UI thread and
        /// returns a completed task at once, so the import never waits for the UI.
        /// </summary>
        private Task OnFileProgressAsync(ImportFileProgress progress)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // An update that lands after the run's result was applied is dropped, so it cannot
                // add to the final counts.
                if (!IsRunning) return;
                // Processed is taken from the event rather than counted here, while imported and
                // duplicate counts go up by one per event.
                _processed = progress.Processed;
                if (progress.IsDuplicate) _duplicates++; else _imported++;
                CurrentFile = progress.FileName;
                CurrentDestination = progress.DestinationRelativePath;

                OnPropertyChanged(nameof(RunProcessed));
                OnPropertyChanged(nameof(ProgressValue));
                OnPropertyChanged(nameof(PercentText));
                OnPropertyChanged(nameof(LeftText));
                OnPropertyChanged(nameof(RunImported));
                OnPropertyChanged(nameof(RunDuplicates));
                OnPropertyChanged(nameof(FeedSummary));
                OnPropertyChanged(nameof(BadgeText));

                // Events with no destination path get a null destination in the feed item.
                var destination = string.IsNullOrEmpty(progress.DestinationRelativePath)
                    ? (string?)null
                    : Path.Combine(_runLibraryPath, progress.DestinationRelativePath);

                var item = new SyncFeedItemViewModel(progress.SourcePath, destination, null,
                    progress.IsDuplicate, _runLibraryPath);
                Feed.Insert(0, item);
                while (Feed.Count > FeedMaxItems) Feed.RemoveAt(Feed.Count - 1);
                // Started without being awaited; the thumbnail fills in when it is ready.
                item.LoadThumbnailAsync();
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Replaces the live counters with the service's final numbers and clears the stop and seen
        /// flags so the check badge can show. It then builds the thumbnails, finds the last-import
        /// library again because this run's statistics changed, and switches to Done.
        /// </summary>
        private void ApplyResult(ImportRunResult result)
        {
            _processed = result.Processed;
            _imported = result.Imported;
            _duplicates = result.Duplicates;
            _failed = result.Failed;
            _notProcessed = result.NotProcessed;
            _importedBytes = result.ImportedBytes;
            _stopped = result.Stopped;
            StopRequested = false;
            ResultSeen = false;
            BuildDoneThumbs(result.ImportedDestinationPaths);
            _lastImportLibraryId = FindLastImportLibrary()?.Id;
            RefreshLastImportFlags();
            Status = ImportRunStatus.Done;
            OnPropertyChanged(nameof(RunProcessed));
            OnPropertyChanged(nameof(RunImported));
            OnPropertyChanged(nameof(RunDuplicates));
            OnPropertyChanged(nameof(FeedSummary));
            OnPropertyChanged(nameof(ProgressValue));
            OnPropertyChanged(nameof(PercentText));
            NotifyDoneChanged();
        }

        /// <summary>True while a Stop has been requested but the in-flight file hasn't landed yet —
        /// lets the UI show a "stopping…" state instead of a button that appears to do nothing.</summary>
        public bool StopRequested
        {
            get => _stopRequested;
            // Cleared by ApplyResult when the run ends and by Reset.
            private set => SetProperty(ref _stopRequested, value);
        }

        /// <summary>
        /// Stop only cancels the token; the page stays Running until the service returns and
        /// ApplyResult runs.
        /// </summary>
        private void Stop() { StopRequested = true; _runCts?.Cancel(); }
        /// <summary>
        /// Returns to idle without clearing the queue. Because _runCts is cancelled and set to
        /// null, a run still in progress has its result dropped when it ends.
        /// </summary>
        private void Reset()
        {
            _runCts?.Cancel();
            _runCts = null;
            StopRequested = false;
            Status = ImportRunStatus.Idle;
            NotifyStagingChanged();
        }

        private void ViewInLibrary()
        {
            var path = _runLibraryPath;
            Reset();
            // Resets first so the page is idle on return, then selects the run's library by path
            // in the library page.
            _navigationService.NavigateTo<LibraryViewModel>(vm => ((LibraryViewModel)vm).SelectLibraryByPath(path));
        }

        // ---------- Result ----------

        /// <summary>True once the result has been acknowledged; until then the badge shows the check.</summary>
        public bool ResultSeen
        {
            get => _resultSeen;
            set
            {
                if (SetProperty(ref _resultSeen, value))
                {
                    OnPropertyChanged(nameof(BadgeText));
                    OnPropertyChanged(nameof(BadgeIsCheck));
                    OnPropertyChanged(nameof(HasBadge));
                }
            }
        }

        public int DoneFailed => _failed;
        public int DoneNotProcessed => _notProcessed;
        public bool HasFailed => _failed > 0;
        public bool HasDuplicates => _duplicates > 0;
        public bool HasNotProcessed => _notProcessed > 0;
        public bool HasImported => _imported > 0;
        public string DoneCount => _imported.ToString();
        public string DoneCaption => _imported == 1 ? Loc.ImportDoneOne : Loc.ImportDoneMany;
        public string DoneDetail =>
            string.Format(Loc.ImportDoneDetailFormat, _runLibraryName, LibraryViewModel.FormatSize(_importedBytes)) + DurationText;

        /// <summary>
        /// Time from start to end, or to now while no end has been stored. A negative span is
        /// clamped to zero, and minutes are not wrapped into hours, so 75 minutes 5 seconds shows
        /// as " · 75:05".
        /// </summary>
        private string DurationText
        {
            get
            {
                var span = (_endedAt == default ? DateTime.Now : _endedAt) - _runStartedAt;
                if (span < TimeSpan.Zero) span = TimeSpan.Zero;
                return $" · {(int)span.TotalMinutes:00}:{span.Seconds:00}";
            }
        }

        /// <summary>
        /// Star widths for the result bar in proportion to the counts, for example "8*,2*,0*" for 8
        /// imported, 2 duplicates and none not processed.
        /// </summary>
        public global::Avalonia.Controls.ColumnDefinitions SplitColumns =>
            new($"{Math.Max(_imported, 0)}*,{Math.Max(_duplicates, 0)}*,{Math.Max(_notProcessed, 0)}*");

        /// <summary>
        /// Makes thumbnails for the first photos among the imported paths, skipping videos. Each
        /// bitmap is created on the thread pool and assigned on the UI thread. The imported items
        /// not shown become one overflow tile; for example, 30 imported with 11 photos shown gives
        /// a tile of 19.
        /// </summary>
        private void BuildDoneThumbs(IReadOnlyList<string> importedPaths)
        {
            var photos = importedPaths.Where(p => !_mediaProcessor.IsVideo(p)).Take(DoneThumbCount).ToList();
            foreach (var source in photos)
            {
                var thumb = new ImportDoneThumbViewModel(source);
                DoneThumbs.Add(thumb);
                var captured = thumb;
                _ = Task.Run(() =>
                {
                    var bmp = ReceivedPhotoItem.CreateThumbnail(source, null);
                    // If no thumbnail can be made, the tile keeps no image.
                    if (bmp != null)
                        Dispatcher.UIThread.Post(() => captured.Image = bmp);
                });
            }
            var overflow = _imported - photos.Count;
            if (overflow > 0) DoneThumbs.Add(new ImportDoneThumbViewModel(overflow));
            OnPropertyChanged(nameof(DoneThumbs));
        }

        private void NotifyDoneChanged()
        {
            OnPropertyChanged(nameof(RunStopped));
            OnPropertyChanged(nameof(DoneCount));
            OnPropertyChanged(nameof(DoneCaption));
            OnPropertyChanged(nameof(DoneDetail));
            OnPropertyChanged(nameof(HasFailed));
            OnPropertyChanged(nameof(HasDuplicates));
            OnPropertyChanged(nameof(HasNotProcessed));
            OnPropertyChanged(nameof(HasImported));
            OnPropertyChanged(nameof(DoneFailed));
            OnPropertyChanged(nameof(DoneNotProcessed));
            OnPropertyChanged(nameof(RunImported));
            OnPropertyChanged(nameof(RunDuplicates));
            OnPropertyChanged(nameof(SplitColumns));
        }

        // ---------- Badge ----------

        private static System.Globalization.CultureInfo BadgeCulture =>
            System.Globalization.CultureInfo.GetCultureInfo(LocalizationManager.Instance.Language switch
            {
                "fr" => "fr-FR", "es" => "es-ES", "it" => "it-IT",
                "pt" => "pt-PT", "de" => "de-DE", _ => "en-GB"
            });

        /// <summary>Shown as a red badge on the Import sidebar item: running progress %, then a check once
        /// a result is in, or the number of staged files while waiting.</summary>
        public string BadgeText
        {
            get
            {
                // While running, the badge shows the processed fraction as a whole percent, for
                // example 1 of 4 gives 25% in the en-GB format.
                if (IsRunning && _total > 0) return ((double)_processed / _total).ToString("P0", BadgeCulture);
                // A stopped run shows no check.
                if (IsDone && !_stopped && !ResultSeen) return "✓";
                // While idle, the badge shows the number of ready files; pending rows are not
                // counted.
                if (IsIdle && StagedFileCount > 0) return StagedFileCount.ToString(BadgeCulture);
                return string.Empty;
            }
        }

        /// <summary>True while the result badge should show the check instead of the last %.</summary>
        public bool BadgeIsCheck => IsDone && !_stopped && !ResultSeen;
        /// <summary>
        /// The badge is hidden whenever none of the cases above produces text.
        /// </summary>
        public bool HasBadge => BadgeText.Length > 0;

        /// <summary>Called when the user navigates to the Import page while the ✓ is showing — the result
        /// "has been seen", so the badge reverts.</summary>
        public void MarkResultSeen() => ResultSeen = true;
    }
}
