/*
 * Mirrors the installed background agent on the agent screen. RefreshAsync reads one snapshot from
 * IAgentStatusService and fills every figure, list and toggle from it, and the service's
 * StatusesChanged event queues another refresh. Pause/resume, forgetting a device and the update
 * check each call a service before they change local state, so a failed call leaves the screen as
 * it was. The toggles instead change at once and save without waiting. Many texts are computed
 * properties with no backing field, so their change notifications are raised by hand after
 * refreshes and on language switches.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Desktop.Services;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// State of the agent interface once the agent is installed: a status strip, the connected
/// devices, a recent-transfers list, and the behaviour toggles. Every value comes from
/// <see cref="IAgentStatusService"/>, so it reflects the running agent rather than a demo snapshot.
/// </summary>
public class AgentInstalledViewModel : BaseViewModel
{
    /// <summary>
    /// The status service is the source of every displayed value and receives the pause, behaviour
    /// and forget requests. The install-info service is used only by the update check.
    /// </summary>
    private readonly IAgentStatusService _statusService;
    private readonly IAgentInstallInfoService _installInfo;
    private readonly IDialogService _dialogService;
    private readonly ILogger<AgentInstalledViewModel> _logger;

    public ObservableCollection<AgentTransferItemViewModel> Transfers { get; } = new();

    public ObservableCollection<AgentDeviceItemViewModel> Devices { get; } = new();

    /// <summary>
    /// These are computed from the collections, but the collections never raise them. RefreshAsync
    /// and ForgetDeviceAsync raise HasTransfers and HasDevices after editing the lists, and any new
    /// code that edits them must do the same.
    /// </summary>
    public bool HasTransfers => Transfers.Count > 0;

    public bool HasDevices => Devices.Count > 0;

    public AgentInstalledViewModel(
        IAgentStatusService statusService,
        IAgentInstallInfoService installInfo,
        IDialogService dialogService,
        ILogger<AgentInstalledViewModel> logger)
    {
        _statusService = statusService;
        _installInfo = installInfo;
        _dialogService = dialogService;
        _logger = logger;

        // The commands are created before the first refresh starts. The DestinationPath setter
        // casts OpenDestinationCommand, so it would fail if a refresh ran first.
        PauseResumeCommand = new AsyncRelayCommand(TogglePausedAsync);
        // The command stays disabled while no destination is known. The DestinationPath setter
        // re-queries this predicate whenever the path changes.
        OpenDestinationCommand = new RelayCommand(OpenDestination, () => HasDestination);
        // The command stays disabled while IsBusy is set. IsBusy does not notify the command, so
        // CheckUpdatesAsync calls NotifyCanExecuteChanged around each change it makes.
        CheckUpdatesCommand = new AsyncRelayCommand(CheckUpdatesAsync, () => !IsBusy);

        // Keep in step with the tray: a status change the agent reports (pause from the tray
        // menu, a library path edit, a transfer landing) refreshes this view without polling.
        _statusService.StatusesChanged += (_, _) =>
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = RefreshAsync());

        // A language switch changes every localized string, so the derived labels are raised again
        // for the bindings to re-read them.
        LocalizationManager.Instance.PropertyChanged += (_, _) => RaiseLocalizedChanged();

        // The refresh is not awaited because a constructor cannot await. RefreshAsync catches and
        // logs all of its own failures, so the discarded task carries no exception.
        _ = RefreshAsync();
    }

    // --- status strip -------------------------------------------------------------------

    private bool _isRunning;
    /// <summary>
    /// Running and paused are stored separately. _isRunning is set only from snapshots and has no
    /// notifying setter, so RefreshAsync ends with RaiseStatusChanged to publish it.
    /// </summary>
    private bool _isPaused;
    /// <summary>
    /// This is null when the snapshot gives no start time.
    /// </summary>
    private DateTime? _runningSinceUtc;

    /// <summary>True when the agent is running and not paused; drives the status dot's colour.</summary>
    public bool IsActive => _isRunning && !_isPaused;

    /// <summary>Paused is a user choice, distinct from the process simply not running.</summary>
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if (SetProperty(ref _isPaused, value))
            {
                RaiseStatusChanged();
            }
        }
    }

    /// <summary>
    /// An agent that is paused is never reported as stopped, even when the snapshot says it is not
    /// running.
    /// </summary>
    public bool IsStopped => !_isRunning && !_isPaused;

    /// <summary>"Actif" / "En pause" / "Arrêté".</summary>
    public string StatusLabel
    {
        get
        {
            // Paused takes priority over the other two states. For example, a snapshot with
            // IsRunning false and IsPaused true reads as paused.
            if (IsPaused)
            {
                return Loc.AgentIPaused;
            }
            return IsActive ? Loc.AgentIActive : Loc.AgentIStopped;
        }
    }

    /// <summary>The "depuis …" line under the label, which is what ties the strip to the live agent.</summary>
    public string StatusSubText
    {
        get
        {
            if (IsPaused)
            {
                return Loc.AgentIPausedD;
            }
            // This is reached only when the agent is not paused, so here !IsActive means the
            // process is not running.
            if (!IsActive)
            {
                return Loc.AgentIStoppedD;
            }
            // A running agent with no reported start time is described as running since now.
            return string.Format(Loc.AgentIRunningSince,
                RelativeTimeFormatter.FormatSince(_runningSinceUtc ?? DateTime.UtcNow));
        }
    }

    public string PauseResumeLabel => IsPaused ? Loc.AgentIResume : Loc.AgentIPause;

    private int _photosToday;
    private int _photosThisMonth;

    public int PhotosToday
    {
        get => _photosToday;
        private set => SetProperty(ref _photosToday, value);
    }

    public int PhotosThisMonth
    {
        get => _photosThisMonth;
        private set => SetProperty(ref _photosThisMonth, value);
    }

    private int _pairedDeviceCount;
    /// <summary>
    /// LastTransferText reads _lastTransferUtc and has no setter, so RefreshAsync raises it after
    /// assigning the field.
    /// </summary>
    private DateTime? _lastTransferUtc;

    public int PairedDeviceCount
    {
        get => _pairedDeviceCount;
        private set => SetProperty(ref _pairedDeviceCount, value);
    }

    /// <summary>The last-transfer figure; "never" when nothing has arrived yet.</summary>
    public string LastTransferText =>
        _lastTransferUtc is { } last ? RelativeTimeFormatter.FormatAgo(last) : Loc.TimeNever;

    // --- destination/version card ---------------------------------------------------------

    private string _destinationPath = string.Empty;
    private string _destinationFreeText = string.Empty;
    private string _installedVersion = string.Empty;
    private bool _isUpdateAvailable;

    /// <summary>The destination library root; empty until the agent has been initialised once.</summary>
    public string DestinationPath
    {
        get => _destinationPath;
        private set
        {
            if (SetProperty(ref _destinationPath, value))
            {
                // HasDestination and the open command's enabled state both depend on the path.
                // They are raised again only when the value actually changed.
                OnPropertyChanged(nameof(HasDestination));
                ((RelayCommand)OpenDestinationCommand).NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasDestination => !string.IsNullOrWhiteSpace(_destinationPath);

    /// <summary>"X disponibles", formatted; doubles as the disk-space gauge's figure.</summary>
    public string DestinationFreeText
    {
        get => _destinationFreeText;
        private set => SetProperty(ref _destinationFreeText, value);
    }

    /// <summary>
    /// An empty or whitespace version shows the unknown-version text. This includes a null version,
    /// which the refresh maps to empty.
    /// </summary>
    public string InstalledVersionText =>
        string.IsNullOrWhiteSpace(_installedVersion) ? Loc.AgentIVerUnknown : _installedVersion;

    /// <summary>True once the release feed reports a strictly newer version than the one running.</summary>
    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set
        {
            if (SetProperty(ref _isUpdateAvailable, value))
            {
                OnPropertyChanged(nameof(UpdateStatusText));
            }
        }
    }

    public string UpdateStatusText => IsUpdateAvailable ? Loc.AgentIVerUpdate : Loc.AgentIVerOk;

    // --- behaviour toggles --------------------------------------------------------------

    private bool _startWithSession;
    private bool _notifyOnArrival;
    private bool _sortOnArrival;
    /// <summary>
    /// This is set only while RefreshAsync copies the toggles from a snapshot. Without it, applying
    /// the agent's own values would send them straight back as three separate writes.
    /// </summary>
    private bool _suppressBehaviourSave;

    /// <summary>
    /// Each toggle saves only when its value changes, so setting the same value again sends
    /// nothing.
    /// </summary>
    public bool StartWithSession
    {
        get => _startWithSession;
        set
        {
            if (SetProperty(ref _startWithSession, value))
            {
                SaveBehaviour();
            }
        }
    }

    public bool NotifyOnArrival
    {
        get => _notifyOnArrival;
        set
        {
            if (SetProperty(ref _notifyOnArrival, value))
            {
                SaveBehaviour();
            }
        }
    }

    public bool SortOnArrival
    {
        get => _sortOnArrival;
        set
        {
            if (SetProperty(ref _sortOnArrival, value))
            {
                SaveBehaviour();
            }
        }
    }

    // --- commands -------------------------------------------------------------------------

    public ICommand PauseResumeCommand { get; }

    public ICommand OpenDestinationCommand { get; }

    public ICommand CheckUpdatesCommand { get; }

    /// <summary>Counts refreshes, so a refresh overtaken by a newer one drops its results.</summary>
    private int _refreshVersion;

    /// <summary>
    /// Loads everything from the agent in one snapshot read and applies it together.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            // Only the most recently started refresh applies its snapshot.
            var refresh = ++_refreshVersion;
            // The snapshot is read on the thread pool. If another refresh starts during the await,
            // the counter moves on and this result is dropped. For example, refresh 1 starts, then
            // refresh 2 starts, and refresh 1 finishes first: it sees version 2 and returns, so
            // only refresh 2's snapshot is applied.
            var snapshot = await Task.Run(() => _statusService.GetSnapshotAsync());
            if (refresh != _refreshVersion)
            {
                return;
            }

            // Fields that have no notifying setter are assigned directly here. They are announced
            // together at the end, once all values are consistent.
            _isRunning = snapshot.IsRunning;
            _runningSinceUtc = snapshot.RunningSinceUtc;
            IsPaused = snapshot.IsPaused;
            PhotosToday = snapshot.PhotosToday;
            PhotosThisMonth = snapshot.PhotosThisMonth;
            PairedDeviceCount = snapshot.PairedDevices.Count;
            _lastTransferUtc = snapshot.LastTransferUtc;
            // A null version is stored as empty, so InstalledVersionText and IsNewerVersion both
            // treat it as unknown.
            _installedVersion = snapshot.InstalledVersion ?? string.Empty;

            DestinationPath = snapshot.DestinationPath;
            // When the snapshot has no free-space figure, the text is blanked rather than left at
            // its earlier value.
            DestinationFreeText = snapshot.DestinationFreeBytes is { } free
                ? FileSizeFormatter.Format(free)
                : string.Empty;

            // The rows are rebuilt from scratch on every refresh, so no row object outlives a
            // refresh. Each new device row receives ForgetDeviceAsync as its forget action.
            foreach (var row in Transfers)
            {
                row.Detach();
            }
            Transfers.Clear();
            foreach (var record in snapshot.RecentTransfers)
            {
                Transfers.Add(new AgentTransferItemViewModel(record));
            }

            Devices.Clear();
            foreach (var device in snapshot.PairedDevices)
            {
                Devices.Add(new AgentDeviceItemViewModel(device, ForgetDeviceAsync));
            }

            _suppressBehaviourSave = true;
            // The finally block turns saving back on even if a setter throws. Otherwise every
            // later toggle flip would be silently dropped.
            try
            {
                StartWithSession = snapshot.StartWithSession;
                NotifyOnArrival = snapshot.NotifyOnArrival;
                SortOnArrival = snapshot.SortOnArrival;
            }
            finally
            {
                _suppressBehaviourSave = false;
            }

            // These properties depend on fields or collections that were set above without
            // notification, so they are raised here explicitly.
            OnPropertyChanged(nameof(HasTransfers));
            OnPropertyChanged(nameof(HasDevices));
            OnPropertyChanged(nameof(LastTransferText));
            OnPropertyChanged(nameof(InstalledVersionText));
            RaiseStatusChanged();
        }
        catch (Exception ex)
        {
            // Any failure leaves the previous values on screen and only logs a warning.
            _logger.LogWarning(ex, "Failed to refresh the agent status snapshot.");
        }
    }

    private async Task TogglePausedAsync()
    {
        try
        {
            // The new state is computed from the displayed one. It is applied locally only after
            // the agent accepts it, so a failed write keeps showing the old state.
            var paused = !IsPaused;
            await _statusService.SetPausedAsync(paused);
            IsPaused = paused;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist the agent paused state.");
        }
    }

    /// <summary>
    /// Fire-and-forget on purpose: a toggle flip should feel instantaneous, so the write is
    /// not awaited before the next control responds.
    /// </summary>
    private void SaveBehaviour()
    {
        if (_suppressBehaviourSave)
        {
            return;
        }
        // All three current values are always sent, so the agent receives the whole combination
        // and not just the toggle that changed.
        _ = SaveBehaviourAsync(StartWithSession, NotifyOnArrival, SortOnArrival);
    }

    private async Task SaveBehaviourAsync(bool startWithSession, bool notifyOnArrival, bool sortOnArrival)
    {
        try
        {
            await _statusService.SetBehaviourAsync(startWithSession, notifyOnArrival, sortOnArrival);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist the agent behaviour settings.");
            // Reload the agent's values so the toggles show what it actually holds.
            await RefreshAsync();
        }
    }

    private void OpenDestination()
    {
        // The command is already disabled when there is no path. This check covers direct calls.
        if (string.IsNullOrWhiteSpace(DestinationPath))
        {
            return;
        }
        try
        {
            // Creating the folder first means a destination the agent has not yet written to can
            // still be opened. The call does nothing when the folder already exists.
            Directory.CreateDirectory(DestinationPath);
            // UseShellExecute has the shell open the path as a folder instead of starting it as a
            // program.
            ShellCommands.Start(new ProcessStartInfo
            {
                FileName = DestinationPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open agent destination {DestinationPath}", DestinationPath);
        }
    }

    private async Task CheckUpdatesAsync()
    {
        // IsBusy disables the command through its CanExecute predicate. The finally block clears
        // IsBusy and enables the button again, on failure too.
        IsBusy = true;
        ((AsyncRelayCommand)CheckUpdatesCommand).NotifyCanExecuteChanged();
        try
        {
            var latest = await _installInfo.GetLatestAvailableVersionAsync();
            // If the feed read fails, IsUpdateAvailable keeps its earlier value.
            IsUpdateAvailable = IsNewerVersion(latest, _installedVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check the agent release feed.");
        }
        finally
        {
            IsBusy = false;
            ((AsyncRelayCommand)CheckUpdatesCommand).NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Every device row receives this method as its forget action.
    /// </summary>
    private async Task ForgetDeviceAsync(AgentDeviceItemViewModel item)
    {
        // Nothing is changed unless the user confirms.
        if (!await _dialogService.ShowConfirmationAsync(
                string.Format(Loc.MobForgetMessage, item.Name), Loc.MobForgetTitle))
        {
            return;
        }
        try
        {
            // The row is removed and the count recomputed only after the agent has forgotten the
            // device, so the screen matches without waiting for the next refresh. If the call
            // fails, the row stays.
            await _statusService.ForgetDeviceAsync(item.DeviceId);
            Devices.Remove(item);
            PairedDeviceCount = Devices.Count;
            OnPropertyChanged(nameof(HasDevices));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to forget device {DeviceId}", item.DeviceId);
        }
    }

    /// <summary>
    /// A SemVer comparison that only trusts versions both sides can actually parse; on anything
    /// odd it reports no update rather than nagging with a possibly-wrong banner.
    /// </summary>
    private static bool IsNewerVersion(string candidate, string current)
    {
        // If either version is missing, no update is reported. For example, 3.6.0-beta against
        // 3.5.4+build strips to 3.6.0 and 3.5.4, which gives true. 3.5.4 against 3.5.4-dev strips
        // to equal versions, which gives false.
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(current))
        {
            return false;
        }
        // Strip a trailing pre-release segment — a `-dev` build is still 3.5.4 for comparison purposes.
        var strippedCandidate = candidate.Split(['-', '+'])[0];
        var strippedCurrent = current.Split(['-', '+'])[0];
        // Version.TryParse needs at least a major and a minor part, so a bare "3" or any
        // non-numeric text on either side gives false.
        return Version.TryParse(strippedCandidate, out var newer)
               && Version.TryParse(strippedCurrent, out var older)
               && newer > older;
    }

    /// <summary>
    /// These are all the properties derived from _isRunning and _isPaused. Any new property that
    /// depends on them belongs here too.
    /// </summary>
    private void RaiseStatusChanged()
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsStopped));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusSubText));
        OnPropertyChanged(nameof(PauseResumeLabel));
    }

    /// <summary>
    /// Only the texts that come from Loc or from the relative-time formatter are listed. The
    /// numeric counts do not change with the language.
    /// </summary>
    private void RaiseLocalizedChanged()
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusSubText));
        OnPropertyChanged(nameof(PauseResumeLabel));
        OnPropertyChanged(nameof(LastTransferText));
        OnPropertyChanged(nameof(UpdateStatusText));
        OnPropertyChanged(nameof(InstalledVersionText));
    }
}

/// <summary>One row of the agent's recent-transfers list.</summary>
public sealed class AgentTransferItemViewModel : BaseViewModel
{
    private readonly AgentTransferRecord _record;
    private readonly System.ComponentModel.PropertyChangedEventHandler _languageChanged;

    public AgentTransferItemViewModel(AgentTransferRecord record)
    {
        _record = record;
        // Each row subscribes to language changes so that its texts are translated again. Its
        // texts are computed on every read, so raising them is enough.
        _languageChanged = (_, _) => RaiseLabelsChanged();
        LocalizationManager.Instance.PropertyChanged += _languageChanged;
    }

    internal void Detach() => LocalizationManager.Instance.PropertyChanged -= _languageChanged;

    /// <summary>The transfer's title; falls back to a generic import label when none was sent.</summary>
    public string Title => string.IsNullOrWhiteSpace(_record.Title) ? Loc.AgentIImport : _record.Title;

    /// <summary>The photo count, followed by the state word for every transfer that has not completed.</summary>
    public string SubText =>
        _record.State switch
        {
            PhotoOrganizer.Core.Models.AgentJobState.Completed =>
                string.Format(Loc.AgentIPhotosCount, _record.FileCount),
            _ => string.Format(Loc.AgentIPhotosCount, _record.FileCount) + " · " + StateText
        };

    /// <summary>
    /// The age is computed from the current time on every read. The shown value therefore moves
    /// only when this property is raised: on a language switch, or when a refresh rebuilds the
    /// rows.
    /// </summary>
    public string WhenText => RelativeTimeFormatter.FormatAgo(_record.UpdatedUtc);

    /// <summary>
    /// SubText uses this only for unfinished transfers. For example, a running transfer of 12 files
    /// reads as the count text, then " · ", then the running word. Any state not listed falls to
    /// the canceled word.
    /// </summary>
    private string StateText =>
        _record.State switch
        {
            PhotoOrganizer.Core.Models.AgentJobState.Queued => Loc.AgentStateQueued,
            PhotoOrganizer.Core.Models.AgentJobState.Running => Loc.AgentStateRunning,
            PhotoOrganizer.Core.Models.AgentJobState.Paused => Loc.AgentStatePaused,
            PhotoOrganizer.Core.Models.AgentJobState.Completed => Loc.AgentStateCompleted,
            PhotoOrganizer.Core.Models.AgentJobState.Failed => Loc.AgentStateFailed,
            _ => Loc.AgentStateCanceled
        };

    private void RaiseLabelsChanged()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(SubText));
        OnPropertyChanged(nameof(WhenText));
    }
}
