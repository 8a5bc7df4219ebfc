/*
 * Drives the screen that receives media from a phone: it checks the target folder, starts the
 * receive service and shows its QR payload, then moves State through Idle, WaitingForScan, Syncing
 * and Summary as service events arrive. Service events fire off the UI thread, so each handler
 * records activity ticks at once and posts collection and property updates through PostToUiThread
 * or PostToUiThreadAsync. Every item of a session is kept in _receivedPhotosByAssetId under its
 * asset id, while ReceivedPhotos is a newest-first strip capped at MaxVisibleThumbnails. A
 * one-second stats timer turns byte and photo totals into speeds over active time only. The
 * library picker, confirmation dialog and toast decide which library OutputDirectory points at.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Desktop.Services;
using QRCoder;
using PhotoOrganizer.Core.Services;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Interfaces;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// Pending handshakes are answered through TaskCompletionSource objects carried in the service's
/// event args, and the view binds to the many derived properties raised below.
/// </summary>
public class MobileReceiveViewModel : BaseViewModel
{
    private readonly IMobileReceiveService _service;
    private readonly IDeviceRegistryService _deviceRegistry;
    private readonly INetworkHealthService _networkHealth;
    private readonly IMobileHistoryService _mobileHistory;
    private readonly IDirectoryConfigService _directoryConfigService;
    private readonly IDialogService _dialogService;
    private readonly ILibraryService _libraryService;
    private readonly INavigationService _navigationService;
    private readonly ILogger<MobileReceiveViewModel> _logger;
    /// <summary>
    /// Created by each StartSyncAsync call; its token goes to the service's StartAsync and is
    /// cancelled in StopServer.
    /// </summary>
    private CancellationTokenSource? _serverCts;
    /// <summary>
    /// Replaced on every connection; it fires every second on a timer thread and calls OnStatsTick.
    /// </summary>
    private System.Timers.Timer? _statsTimer;
    /// <summary>
    /// One-shot timer started on connection; after one hour it stops the server, refreshes devices
    /// and returns to Idle.
    /// </summary>
    private System.Timers.Timer? _expiryTimer;
    /// <summary>
    /// Sticky dialog handles; each is closed before it is replaced, so at most one of each kind is
    /// open.
    /// </summary>
    private IDialogHandle? _pairingCodeDialog, _selectPhotosDialog;
    /// <summary>
    /// Set when the user accepts a pairing request; OnDevicePaired consumes it when the same id
    /// finishes pairing and then runs the new-or-replace identity dialog.
    /// </summary>
    private string? _pendingNewDeviceId;

    private string _qrPayload = string.Empty;
    public string QrPayload { get => _qrPayload; set => SetProperty(ref _qrPayload, value); }

    private string _serverAddress = string.Empty;
    public string ServerAddress { get => _serverAddress; set => SetProperty(ref _serverAddress, value); }

    private string _copyButtonLabel = "Copy";
    public string CopyButtonLabel { get => _copyButtonLabel; set => SetProperty(ref _copyButtonLabel, value); }

    private string _pairingCode = string.Empty;
    public string PairingCode { get => _pairingCode; set => SetProperty(ref _pairingCode, value); }

    public ICommand StartSyncCommand { get; }
    public ICommand CancelSyncCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand OpenPlayStoreCommand { get; }
    public ICommand OpenNetworkSettingsCommand { get; }
    public ICommand CopyPayloadCommand { get; }
    public ICommand BackToIdleCommand { get; }
    public ICommand NewSyncCommand { get; }
    public ICommand BrowseOutputDirectoryCommand { get; }
    public ICommand OpenOutputDirectoryCommand { get; }
    public ICommand ToggleLibraryPickerCommand { get; }
    public ICommand ManageLibrariesCommand { get; }
    public ICommand SubmitNewDirectoryCommand { get; }
    public ICommand ConfirmYesCommand { get; }
    public ICommand ConfirmNoCommand { get; }
    public ICommand OpenSessionLibraryCommand { get; }

    private MobileViewState _state;
    /// <summary>
    /// The Is* flags are raised only on a real change, and each change also starts or stops network
    /// polling, which runs only while WaitingForScan.
    /// </summary>
    public MobileViewState State
    {
        get => _state;
        set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsIdle));
                OnPropertyChanged(nameof(IsWaitingForScan));
                OnPropertyChanged(nameof(IsConnectionRequest));
                OnPropertyChanged(nameof(IsSyncing));
                OnPropertyChanged(nameof(IsSummary));
                UpdateNetworkHealthTimer();
            }
        }
    }

    public bool IsIdle => State == MobileViewState.Idle;
    public bool IsWaitingForScan => State == MobileViewState.WaitingForScan;
    public bool IsConnectionRequest => State == MobileViewState.ConnectionRequest;
    public bool IsSyncing => State == MobileViewState.Syncing;

    private Bitmap? _qrCodeImage;
    public Bitmap? QrCodeImage
    {
        get => _qrCodeImage;
        set => SetProperty(ref _qrCodeImage, value);
    }

    // Store-download QR. The Play Store listing URL is a build-time constant.
    private const string PlayStoreUrl =
        "https://play.google.com/store/apps/details?id=net.wellevan.pixfolia";
    /// <summary>
    /// Built once in the constructor; stays null if QR generation throws.
    /// </summary>
    private Bitmap? _playStoreQrImage;
    public Bitmap? PlayStoreQrImage { get => _playStoreQrImage; private set => SetProperty(ref _playStoreQrImage, value); }

    private string? _networkWarningText;
    /// <summary>
    /// HasNetworkWarning is derived from this text, so the setter raises it too.
    /// </summary>
    public string? NetworkWarningText { get => _networkWarningText; private set { if (SetProperty(ref _networkWarningText, value)) OnPropertyChanged(nameof(HasNetworkWarning)); } }
    private string? _networkWarningButtonText;
    public string? NetworkWarningButtonText { get => _networkWarningButtonText; private set => SetProperty(ref _networkWarningButtonText, value); }
    public bool HasNetworkWarning => !string.IsNullOrEmpty(NetworkWarningText);
    /// <summary>
    /// Settings page opened by OpenNetworkSettings; RefreshNetworkHealthAsync picks the Wi-Fi page
    /// when all connected networks are public and the VPN page otherwise.
    /// </summary>
    private string _networkWarningSettingsUri = "ms-settings:network-wifi";
    private readonly DispatcherTimer _networkHealthTimer;
    /// <summary>
    /// Set for the whole of RefreshNetworkHealthAsync, so timer ticks or state changes during a
    /// slow check do not start a second one.
    /// </summary>
    private bool _networkHealthRefreshRunning;

    /// <summary>
    /// Device waiting for the user's decision; cleared together with the name, OS and completion
    /// source once the handshake is answered.
    /// </summary>
    private string? _pendingDeviceId;
    private string? _pendingDeviceName;
    private string? _pendingMobileOs;
    /// <summary>
    /// Completing it with true or false answers the waiting handshake; it is nulled right after so
    /// it can't be answered twice.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingTcs;

    public string? PendingDeviceName { get => _pendingDeviceName; set => SetProperty(ref _pendingDeviceName, value); }
    /// <summary>
    /// The three PendingIs flags depend on this value, so a change raises all of them.
    /// </summary>
    public string? PendingMobileOs { get => _pendingMobileOs; set { if (SetProperty(ref _pendingMobileOs, value)) { OnPropertyChanged(nameof(PendingIsIos)); OnPropertyChanged(nameof(PendingIsAndroid)); OnPropertyChanged(nameof(PendingIsOther)); } } }
    public bool PendingIsIos => _pendingMobileOs == "ios";
    public bool PendingIsAndroid => _pendingMobileOs == "android";
    /// <summary>
    /// True for null as well, so an unknown OS shows the generic icon.
    /// </summary>
    public bool PendingIsOther => _pendingMobileOs != "ios" && _pendingMobileOs != "android";

    /// <summary>
    /// The animation file depends on the current language; the LocalizationManager subscription in
    /// the constructor re-raises this path.
    /// </summary>
    public string ExplainerLottiePath =>
        "avares://Selletix/Assets/Lottie/pairing_" + LocalizationManager.Instance.Language + ".json";

    /// <summary>
    /// Jumps to a phase from 0 to 3 and ignores anything else; elapsed time and progress are zeroed
    /// before the phase changes, so the timer restarts that phase from the beginning.
    /// </summary>
    public void SelectExplainerPhase(int phase)
    {
        if (phase < 0 || phase > 3) return;
        _explainerPhaseElapsed = 0;
        ExplainerPhaseProgress = 0;
        ExplainerPhase = phase;
    }

    /// <summary>
    /// While paused, OnExplainerTick returns early and neither elapsed time nor phase advances.
    /// </summary>
    public void SetExplainerPaused(bool paused) => IsExplainerPaused = paused;

    // ------------------------------------------------------------------
    // Transfer counters (in-memory only, reset on each connection)
    // ------------------------------------------------------------------

    private string? _lastReceivedFileName = string.Empty;
    /// <summary>
    /// HasLastFile is not raised here; OnPhotoReceived raises it after setting this.
    /// </summary>
    public string? LastReceivedFileName { get => _lastReceivedFileName; set => SetProperty(ref _lastReceivedFileName, value); }

    private string? _currentTransferFileName = string.Empty;
    public string? CurrentTransferFileName { get => _currentTransferFileName; set => SetProperty(ref _currentTransferFileName, value); }

    private bool _isTransferring;
    public bool IsTransferring
    {
        get => _isTransferring;
        set => SetProperty(ref _isTransferring, value);
    }

    /// <summary>
    /// Computed from _totalBytesReceived on each read; the stats tick and OnPhotoReceived raise it.
    /// </summary>
    public string TotalSizeFormatted => FormatBytes(_totalBytesReceived);
    public bool HasLastFile => !string.IsNullOrEmpty(_lastReceivedFileName);
    /// <summary>
    /// Needs both a running transfer and a file name, so a finished session with a leftover name
    /// reads false.
    /// </summary>
    public bool HasCurrentTransfer => _isTransferring && !string.IsNullOrEmpty(_currentTransferFileName);

    private int _progressPercent;
    /// <summary>
    /// Only RaiseProgressChanged writes this.
    /// </summary>
    public int ProgressPercent { get => _progressPercent; private set => SetProperty(ref _progressPercent, value); }

    /// <summary>
    /// Counts over the whole session dictionary, not the visible strip; with a batch of 5 announced
    /// and 2 completed, ReceivedCount is 2 and TotalCount is 5, since placeholders count only
    /// toward TotalCount.
    /// </summary>
    public int ReceivedCount => _receivedPhotosByAssetId.Count(p => !p.Value.IsPlaceholder);
    public int TotalCount => _receivedPhotosByAssetId.Count;

    private int _sessionEstimatedTotal;
    /// <summary>
    /// Grows by each batch's announced count and by one for every transfer or file that arrives
    /// without a placeholder.
    /// </summary>
    public int EstimatedTotal { get => _sessionEstimatedTotal; private set => SetProperty(ref _sessionEstimatedTotal, value); }

    /// <summary>
    /// Without an estimate the total shows "--", e.g. "3 / --".
    /// </summary>
    public string ProgressCountFormatted => _sessionEstimatedTotal > 0
        ? $"{ReceivedCount} / {_sessionEstimatedTotal}"
        : $"{ReceivedCount} / --";

    /// <summary>
    /// Maps "ios" and "android" to fixed labels and upper-cases any other value; null gives an
    /// empty string, which makes HasMobileOs false.
    /// </summary>
    public string CurrentMobileOsText => CurrentIsIos ? "iOS" : CurrentIsAndroid ? "Android" : (_currentMobileOs ?? string.Empty).ToUpperInvariant();
    public bool HasMobileOs => CurrentMobileOsText.Length > 0;
    /// <summary>
    /// Photo and video counts leave out placeholders, so only completed items are counted.
    /// </summary>
    public int ReceivedPhotoCount => _receivedPhotosByAssetId.Values.Count(p => !p.IsPlaceholder && !p.IsVideo);
    public int ReceivedVideoCount => _receivedPhotosByAssetId.Values.Count(p => !p.IsPlaceholder && p.IsVideo);

    // ------------------------------------------------------------------
    // Speed metrics (active time only — idle gaps excluded)
    // ------------------------------------------------------------------

    private long _totalBytesReceived;
    /// <summary>
    /// Counts every completion event of the connection, whereas ReceivedCount counts distinct
    /// dictionary entries; progress, ETA and speed use this counter.
    /// </summary>
    private long _totalPhotosSession;
    /// <summary>
    /// Taken when a connection is accepted; BuildSummary measures the total session duration from
    /// it, idle gaps included.
    /// </summary>
    private long _sessionStartTick;
    /// <summary>
    /// A stats interval counts as active only when the last transfer event lies within this many
    /// milliseconds of the tick.
    /// </summary>
    private const double IdleThresholdMs = 3000;
    private double _speedBytesPerSec;
    private double _speedPhotosPerSec;
    /// <summary>
    /// Sum of active intervals; both speeds divide by it, so pauses between batches don't lower the
    /// shown speed.
    /// </summary>
    private double _totalActiveMs;
    /// <summary>
    /// Null until the first batch, start, progress or completion event, so no time counts as active
    /// before data flows.
    /// </summary>
    private long? _lastActivityTick;
    /// <summary>
    /// Tick of the previous stats run; each tick adds the time since then to the active total when
    /// the session is active.
    /// </summary>
    private long _lastStatsTick;
    /// <summary>
    /// Incremented per started transfer and decremented per completed file, using Interlocked
    /// because the events arrive on service threads.
    /// </summary>
    private int _activeTransfers;

    // Only the newest transfer drives the current-transfer percentage.
    private string? _currentTransferAssetId;
    /// <summary>
    /// Set from progress events for _currentTransferAssetId only; older overlapping transfers don't
    /// move it.
    /// </summary>
    private int _currentTransferPercent;

    private string? _sessionLibraryName;
    /// <summary>
    /// Bytes per second divided by 1,048,576 with one decimal in invariant culture; 5,242,880 B/s
    /// reads "5.0 MB/s".
    /// </summary>
    public string SpeedMbPerSec => $"{(_speedBytesPerSec / 1_048_576.0).ToString("F1", CultureInfo.InvariantCulture)} MB/s";

    /// <summary>
    /// CurrentTransferPercentText is derived, so a change raises it as well.
    /// </summary>
    public int CurrentTransferPercent
    {
        get => _currentTransferPercent;
        private set { if (SetProperty(ref _currentTransferPercent, value)) OnPropertyChanged(nameof(CurrentTransferPercentText)); }
    }
    public string CurrentTransferPercentText => $"{_currentTransferPercent}%";
    /// <summary>
    /// Falls back to the waiting text whenever HasCurrentTransfer is false.
    /// </summary>
    public string ReceivingFileText => HasCurrentTransfer
        ? $"{Loc.SyncReceiving} {CurrentTransferFileName}"
        : Loc.MobileWaitingPhotos;

    public string? SessionLibraryName
    {
        get => _sessionLibraryName;
        private set { if (SetProperty(ref _sessionLibraryName, value)) OnPropertyChanged(nameof(HasSessionLibraryName)); }
    }
    public bool HasSessionLibraryName => !string.IsNullOrEmpty(SessionLibraryName);

    private string? _sessionLibraryPath;
    public string? SessionLibraryPath { get => _sessionLibraryPath; private set => SetProperty(ref _sessionLibraryPath, value); }

    // Sub-folder of the library the most recent photo was saved into, relative
    // to that library (e.g. "2026 › March"); empty when it lives at the library
    // root.
    private string? _lastReceivedFolder;
    /// <summary>
    /// Empty when the last file sat at the library root or outside it, which hides the detail line.
    /// </summary>
    public string SavedToDetail => _lastReceivedFolder ?? string.Empty;
    public bool HasSavedToDetail => _lastReceivedFolder is { Length: > 0 };

    /// <summary>
    /// Remaining photos divided by photos per second; 20 left at 2 ph/s gives 10 s and the seconds
    /// format, while 30 left at 0.5 ph/s gives 60 s and the minutes format with 1. Math.Max keeps a
    /// sub-second estimate at 1 second, and no speed or nothing remaining gives an empty string.
    /// </summary>
    public string EtaText
    {
        get
        {
            if (_speedPhotosPerSec <= 0 || RemainingCount <= 0)
                return string.Empty;
            var remainingSeconds = RemainingCount / _speedPhotosPerSec;
            return remainingSeconds < 60
                ? string.Format(Loc.SyncLeftSecondsFormat, Math.Max(1, (int)Math.Round(remainingSeconds)))
                : string.Format(Loc.SyncLeftMinutesFormat, (int)Math.Round(remainingSeconds / 60.0));
        }
    }
    public bool HasEta => EtaText.Length > 0;
    public string ReceivedSizeText => string.Format(Loc.SyncReceivedSizeFormat, TotalSizeFormatted);
    /// <summary>
    /// The ETA part is dropped when no estimate exists, leaving just the received size.
    /// </summary>
    public string EtaAndReceivedText => HasEta ? $"{EtaText} · {ReceivedSizeText}" : ReceivedSizeText;

    public string ProgressTotalFormatted => _sessionEstimatedTotal > 0 ? $"/ {_sessionEstimatedTotal}" : "/ --";
    /// <summary>
    /// Sweep in degrees for the progress ring, e.g. 15 of 60 gives 90; capped at 360 because
    /// completions can outnumber the estimate.
    /// </summary>
    public double ProgressSweepAngle => _sessionEstimatedTotal > 0
        ? Math.Min(360d, 360.0 * _totalPhotosSession / _sessionEstimatedTotal)
        : 0;
    public string ProgressPercentFormatted => $"{_progressPercent}%";
    /// <summary>
    /// Clamped at zero when more files arrived than were announced, and zero when there is no
    /// estimate.
    /// </summary>
    public int RemainingCount => _sessionEstimatedTotal > 0
        ? Math.Max(0, _sessionEstimatedTotal - (int)_totalPhotosSession) : 0;

    /// <summary>
    /// Recomputes the truncated percentage, e.g. 2 of 3 gives 66, and raises every progress-related
    /// property; callers run it on the UI thread after a count or the estimate changes.
    /// </summary>
    private void RaiseProgressChanged()
    {
        ProgressPercent = _sessionEstimatedTotal > 0 ? Math.Min(100, (int)(100.0 * _totalPhotosSession / _sessionEstimatedTotal)) : 0;
        OnPropertyChanged(nameof(ProgressTotalFormatted));
        OnPropertyChanged(nameof(ProgressSweepAngle));
        OnPropertyChanged(nameof(ProgressPercentFormatted));
        OnPropertyChanged(nameof(RemainingCount));
        OnPropertyChanged(nameof(EtaText));
        OnPropertyChanged(nameof(HasEta));
        OnPropertyChanged(nameof(EtaAndReceivedText));
    }

    /// <summary>
    /// Stays "--" until the first stats tick of a session.
    /// </summary>
    private string _speedMbFormatted = "--";
    public string SpeedMbFormatted { get => _speedMbFormatted; private set => SetProperty(ref _speedMbFormatted, value); }

    private string _speedPhotosFormatted = "--";
    public string SpeedPhotosFormatted { get => _speedPhotosFormatted; private set => SetProperty(ref _speedPhotosFormatted, value); }

    /// <summary>
    /// Per-minute figures are whole numbers; 0.5 ph/s reads "30".
    /// </summary>
    private string _speedPhPerMin = "0";
    public string SpeedPhPerMin { get => _speedPhPerMin; private set => SetProperty(ref _speedPhPerMin, value); }

    private string _speedMbPerMin = "0";
    public string SpeedMbPerMin { get => _speedMbPerMin; private set => SetProperty(ref _speedMbPerMin, value); }

    /// <summary>
    /// Summary fields are filled only by BuildSummary when a sync is cancelled.
    /// </summary>
    private string _summaryDeviceName = string.Empty;
    public string SummaryDeviceName { get => _summaryDeviceName; set => SetProperty(ref _summaryDeviceName, value); }

    private int _summaryPhotoCount;
    public int SummaryPhotoCount { get => _summaryPhotoCount; set => SetProperty(ref _summaryPhotoCount, value); }

    private string _summaryTotalSize = string.Empty;
    public string SummaryTotalSize { get => _summaryTotalSize; set => SetProperty(ref _summaryTotalSize, value); }

    private string _summaryDuration = string.Empty;
    public string SummaryDuration { get => _summaryDuration; set => SetProperty(ref _summaryDuration, value); }

    private string _summarySpeedPhotos = string.Empty;
    public string SummarySpeedPhotos { get => _summarySpeedPhotos; set => SetProperty(ref _summarySpeedPhotos, value); }

    private string _summarySpeedMb = string.Empty;
    public string SummarySpeedMb { get => _summarySpeedMb; set => SetProperty(ref _summarySpeedMb, value); }

    public bool IsSummary => State == MobileViewState.Summary;

    private string _currentDeviceName = string.Empty;
    /// <summary>
    /// SyncSubText embeds the device name, so a change raises it.
    /// </summary>
    public string CurrentDeviceName { get => _currentDeviceName; set { if (SetProperty(ref _currentDeviceName, value)) { OnPropertyChanged(nameof(SyncSubText)); } } }
    public string SyncSubText => string.Format(Loc.SyncSubFormat, _currentDeviceName);

    private string? _currentMobileOs;
    /// <summary>
    /// All OS flags and the OS label derive from this value, so a change raises every one of them.
    /// </summary>
    public string? CurrentMobileOs { get => _currentMobileOs; set { if (SetProperty(ref _currentMobileOs, value)) { OnPropertyChanged(nameof(CurrentIsIos)); OnPropertyChanged(nameof(CurrentIsAndroid)); OnPropertyChanged(nameof(CurrentIsOther)); OnPropertyChanged(nameof(CurrentMobileOsText)); OnPropertyChanged(nameof(HasMobileOs)); } } }
    public bool CurrentIsIos => _currentMobileOs == "ios";
    public bool CurrentIsAndroid => _currentMobileOs == "android";
    public bool CurrentIsOther => _currentMobileOs != "ios" && _currentMobileOs != "android";

    private string _statusMessage = string.Empty;
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    private string _outputDirectory = string.Empty;
    /// <summary>
    /// Each change is written through to the directory config service, refreshes the default badges
    /// and re-marks the selected picker item; the constructor assigns the field directly so loading
    /// does not write the value back.
    /// </summary>
    public string OutputDirectory
    {
        get => _outputDirectory;
        set
        {
            if (SetProperty(ref _outputDirectory, value))
            {
                _directoryConfigService.OutputDirectory = value;
                OnPropertyChanged(nameof(CanOpenOutputDirectory));
                OnPropertyChanged(nameof(OutputDisplayName));
                OnPropertyChanged(nameof(IsOutputDefault));
                OnPropertyChanged(nameof(IsOutputDefaultAuto));
                OnPropertyChanged(nameof(DefaultBadgeText));
                UpdateLibrarySelection();
            }
        }
    }

    /// <summary>
    /// Only blank checks; whether the folder exists is tested when it is opened.
    /// </summary>
    public bool CanOpenOutputDirectory => !string.IsNullOrWhiteSpace(OutputDirectory);

    private bool _isLibraryPickerOpen;
    /// <summary>
    /// Closing the picker clears the filter, which through LibraryFilterText rebuilds
    /// LibraryOptions with every library.
    /// </summary>
    public bool IsLibraryPickerOpen
    {
        get => _isLibraryPickerOpen;
        set { if (SetProperty(ref _isLibraryPickerOpen, value) && !value) LibraryFilterText = string.Empty; }
    }

    /// <summary>
    /// Filtered view bound to the picker; _allLibraryOptions holds the full list rebuilt from the
    /// library service.
    /// </summary>
    public ObservableCollection<LibraryPickerItemViewModel> LibraryOptions { get; } = new();
    private readonly List<LibraryPickerItemViewModel> _allLibraryOptions = new();
    private string _libraryFilterText = string.Empty;
    public string LibraryFilterText { get => _libraryFilterText; set { if (SetProperty(ref _libraryFilterText, value)) ApplyLibraryFilter(); } }

    /// <summary>
    /// Case-insensitive substring match on display name or path; a blank or whitespace-only filter
    /// shows every library.
    /// </summary>
    private void ApplyLibraryFilter()
    {
        LibraryOptions.Clear();
        var filter = LibraryFilterText.Trim();
        foreach (var option in _allLibraryOptions)
            if (filter.Length == 0 || option.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) || option.Path.Contains(filter, StringComparison.OrdinalIgnoreCase))
                LibraryOptions.Add(option);
    }

    /// <summary>
    /// Prefers the registered library's non-empty name, then a name derived from the path, and
    /// shows the empty-library text when no folder is set.
    /// </summary>
    public string OutputDisplayName =>
        !string.IsNullOrWhiteSpace(OutputDirectory)
            ? _libraryService.FindByPath(OutputDirectory)?.Name?.Length > 0
                ? _libraryService.FindByPath(OutputDirectory)!.Name
                : LibraryPickerItemViewModel.GetDisplayName(OutputDirectory)
            : Loc.LibEmpty;

    /// <summary>
    /// Case-insensitive comparison of the whole path string against the default library's
    /// directory.
    /// </summary>
    public bool IsOutputDefault =>
        _libraryService.DefaultLibrary is { } def && string.Equals(def.DirectoryPath, OutputDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The auto badge shows only when the output folder is the default and that default was chosen
    /// automatically.
    /// </summary>
    public bool IsOutputDefaultAuto => _libraryService.IsDefaultAuto && IsOutputDefault;

    public string DefaultBadgeText => IsOutputDefaultAuto ? $"{Loc.LibDefault} · {Loc.LibAuto}" : Loc.LibDefault;

    private string _newDirectoryText = string.Empty;
    public string NewDirectoryText { get => _newDirectoryText; set => SetProperty(ref _newDirectoryText, value); }

    private bool _newLibraryPool;
    /// <summary>
    /// Pool and by-date are two radio options backed by one field; NewLibraryByDate raises together
    /// with it.
    /// </summary>
    public bool NewLibraryPool { get => _newLibraryPool; set { if (SetProperty(ref _newLibraryPool, value)) OnPropertyChanged(nameof(NewLibraryByDate)); } }
    /// <summary>
    /// Setting NewLibraryByDate to false does nothing; only the true side of either option flips
    /// the field.
    /// </summary>
    public bool NewLibraryByDate { get => !_newLibraryPool; set { if (value) NewLibraryPool = false; } }
    /// <summary>
    /// Layout handed to AddOrGet for libraries added from the picker.
    /// </summary>
    private LibraryLayout NewLibraryLayout => _newLibraryPool ? LibraryLayout.Pool : LibraryLayout.ByDate;

    private bool _isConfirmDialogVisible;
    public bool IsConfirmDialogVisible { get => _isConfirmDialogVisible; set => SetProperty(ref _isConfirmDialogVisible, value); }

    private bool _isConfirmDialogFirstUse;
    /// <summary>
    /// True for the first-ever default prompt; ConfirmNo uses it to decide what the answer means.
    /// </summary>
    public bool IsConfirmDialogFirstUse { get => _isConfirmDialogFirstUse; set => SetProperty(ref _isConfirmDialogFirstUse, value); }

    private string _confirmChosenName = string.Empty;
    public string ConfirmChosenName { get => _confirmChosenName; set { if (SetProperty(ref _confirmChosenName, value)) OnPropertyChanged(nameof(ConfirmChangeMessage)); } }
    private string _confirmChosenPath = string.Empty;
    public string ConfirmChosenPath { get => _confirmChosenPath; set => SetProperty(ref _confirmChosenPath, value); }
    private string _confirmCurrentName = string.Empty;
    public string ConfirmCurrentName { get => _confirmCurrentName; set => SetProperty(ref _confirmCurrentName, value); }
    private string _confirmCurrentPath = string.Empty;
    public string ConfirmCurrentPath { get => _confirmCurrentPath; set => SetProperty(ref _confirmCurrentPath, value); }
    private bool _confirmDontAskAgain;
    public bool ConfirmDontAskAgain { get => _confirmDontAskAgain; set => SetProperty(ref _confirmDontAskAgain, value); }
    /// <summary>
    /// Built on each read from ConfirmChosenName, whose setter raises this one too, and the localized format.
    /// </summary>
    public string ConfirmChangeMessage => string.Format(Loc.LibChangeDefaultMessageFormat, ConfirmChosenName);

    /// <summary>
    /// Library the open confirmation dialog is about; both answers clear it.
    /// </summary>
    private LibraryEntry? _pendingConfirmLibrary;
    private bool _isToastVisible;
    public bool IsToastVisible { get => _isToastVisible; set => SetProperty(ref _isToastVisible, value); }
    private string _toastText = string.Empty;
    public string ToastText { get => _toastText; set => SetProperty(ref _toastText, value); }
    /// <summary>
    /// Belongs to the visible toast; a newer toast cancels it so the older delay cannot hide the
    /// newer text.
    /// </summary>
    private CancellationTokenSource? _toastCts;

    /// <summary>
    /// Newest first; items leave it by trimming but stay in _receivedPhotosByAssetId.
    /// </summary>
    public ObservableCollection<ReceivedPhotoItem> ReceivedPhotos { get; } = new();
    public ObservableCollection<DeviceItemViewModel> KnownDevices { get; } = new();

    /// <summary>
    /// Fires every 50 ms from construction on, whatever the screen state.
    /// </summary>
    private readonly DispatcherTimer _explainerTimer;

    /// <summary>
    /// Seconds per explainer phase; the array length, 4, sets where the phase index wraps back to
    /// 0.
    /// </summary>
    private static readonly double[] ExplainerPhaseDurations = [3.4, 3.4, 3.8, 4.4];

    // Lottie frame at which each explainer phase starts.
    public static readonly int[] ExplainerPhaseStartFrames = [0, 204, 408, 636];

    /// <summary>
    /// Seconds spent in the current phase, built up in fixed timer steps.
    /// </summary>
    private double _explainerPhaseElapsed;

    private int _explainerPhase;
    /// <summary>
    /// Setting the phase raises every step flag, because each one compares against it.
    /// </summary>
    public int ExplainerPhase
    {
        get => _explainerPhase;
        private set
        {
            if (SetProperty(ref _explainerPhase, value))
            {
                OnPropertyChanged(nameof(IsExplainerStep1Active));
                OnPropertyChanged(nameof(IsExplainerStep2Active));
                OnPropertyChanged(nameof(IsExplainerStep3Active));
                OnPropertyChanged(nameof(IsExplainerStep4Active));
                OnPropertyChanged(nameof(IsExplainerStep1Done));
                OnPropertyChanged(nameof(IsExplainerStep2Done));
                OnPropertyChanged(nameof(IsExplainerStep3Done));
            }
        }
    }

    private double _explainerPhaseProgress;
    public double ExplainerPhaseProgress { get => _explainerPhaseProgress; private set => SetProperty(ref _explainerPhaseProgress, value); }

    private bool _explainerPaused;
    public bool IsExplainerPaused { get => _explainerPaused; private set => SetProperty(ref _explainerPaused, value); }

    public bool IsExplainerStep1Active => _explainerPhase == 0;
    public bool IsExplainerStep2Active => _explainerPhase == 1;
    public bool IsExplainerStep3Active => _explainerPhase == 2;
    public bool IsExplainerStep4Active => _explainerPhase == 3;
    /// <summary>
    /// Done flags mark every step before the current one, so phase 2 marks steps 1 and 2 as done.
    /// </summary>
    public bool IsExplainerStep1Done => _explainerPhase > 0;
    public bool IsExplainerStep2Done => _explainerPhase > 1;
    public bool IsExplainerStep3Done => _explainerPhase > 2;

    public bool HasReceivedPhotos => ReceivedPhotos.Count > 0;
    public bool HasKnownDevices => KnownDevices.Count > 0;

    /// <summary>
    /// Lowering the cap trims the strip at once; raising it brings nothing back.
    /// </summary>
    private int _maxVisibleThumbnails = 24;
    public int MaxVisibleThumbnails
    {
        get => _maxVisibleThumbnails;
        set { if (SetProperty(ref _maxVisibleThumbnails, value)) TrimThumbnails(); }
    }


    /// <summary>
    /// Queues the action on the UI dispatcher and runs it inline when Dispatcher.UIThread is null;
    /// virtual so a subclass can replace dispatching.
    /// </summary>
    protected virtual void PostToUiThread(Action action)
    {
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher != null) dispatcher.Post(action);
        else action();
    }

    /// <summary>
    /// The task from InvokeAsync is discarded, so callers get neither completion nor exceptions
    /// back; handlers that need error handling catch inside the action.
    /// </summary>
    protected virtual void PostToUiThreadAsync(Func<Task> action)
    {
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher != null) _ = dispatcher.InvokeAsync(action);
        else _ = action();
    }

    /// <summary>
    /// Every item of the session keyed by asset id; counts, progress and the summary read this map,
    /// not the trimmed strip.
    /// </summary>
    private readonly Dictionary<string, ReceivedPhotoItem> _receivedPhotosByAssetId = new();

    public MobileReceiveViewModel(
        IMobileReceiveService service,
        IDeviceRegistryService deviceRegistry,
        IMobileHistoryService mobileHistory,
        IDirectoryConfigService directoryConfigService,
        IDialogService dialogService,
        INetworkHealthService networkHealth,
        ILibraryService libraryService,
        INavigationService navigationService,
        ILogger<MobileReceiveViewModel> logger)
    {
        _service = service;
        _deviceRegistry = deviceRegistry;
        _mobileHistory = mobileHistory;
        _directoryConfigService = directoryConfigService;
        _dialogService = dialogService;
        _networkHealth = networkHealth;
        _libraryService = libraryService;
        _navigationService = navigationService;
        _logger = logger;

        // Assigned to the field, bypassing the setter, so startup does not write the setting back
        // or run selection updates before the picker exists.
        _outputDirectory = _directoryConfigService.OutputDirectory;
        RebuildLibraryOptions();
        // Changed may be raised off the UI thread, so the rebuild of the bound collections is
        // marshalled.
        _libraryService.Changed += (_, _) => PostToUiThread(RebuildLibraryOptions);

        _service.PhotoReceived += OnPhotoReceived;
        _service.PhotoTransferStarted += OnPhotoTransferStarted;
        _service.BatchTransferStarted += OnBatchTransferStarted;
        _service.PhotoTransferProgressed += OnPhotoTransferProgressed;
        _service.DeviceConnecting += OnDeviceConnecting;
        _service.PairingCodeGenerated += OnPairingCodeGenerated;
        _service.DevicePaired += OnDevicePaired;
        _service.DevicePairingRequested += OnDevicePairingRequested;
        _service.MobileLibraryRootRequested += OnMobileLibraryRootRequested;
        _service.MobileLibraryCreated += OnMobileLibraryCreated;

        // Language changes alter the sync sub-text format and the animation file, so both are
        // re-raised.
        LocalizationManager.Instance.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SyncSubText));
            OnPropertyChanged(nameof(ExplainerLottiePath));
        };

        _explainerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _explainerTimer.Tick += OnExplainerTick;
        _explainerTimer.Start();

        // Created stopped; UpdateNetworkHealthTimer starts it only while WaitingForScan.
        _networkHealthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _networkHealthTimer.Tick += (_, _) => RefreshNetworkHealth();

        StartSyncCommand = new AsyncRelayCommand(StartSyncAsync);
        CancelSyncCommand = new RelayCommand(CancelSync);
        OpenFolderCommand = new RelayCommand(OpenFolder);
        OpenPlayStoreCommand = new RelayCommand(OpenPlayStore);
        OpenNetworkSettingsCommand = new RelayCommand(OpenNetworkSettings);
        CopyPayloadCommand = new AsyncRelayCommand(CopyPayloadAsync);
        // Device list is reloaded before returning to Idle so names changed during the session
        // show up.
        BackToIdleCommand = new RelayCommand(() => { RefreshDeviceList(); State = MobileViewState.Idle; });
        NewSyncCommand = new AsyncRelayCommand(StartSyncAsync);
        BrowseOutputDirectoryCommand = new AsyncRelayCommand(BrowseOutputDirectoryAsync);
        OpenOutputDirectoryCommand = new RelayCommand(OpenOutputDirectory);
        // Opens the library used by the session if known, otherwise the output folder, and selects
        // it in the library screen once navigation creates that view model.
        OpenSessionLibraryCommand = new RelayCommand(() =>
        {
            var path = SessionLibraryPath is { Length: > 0 } p ? p : OutputDirectory;
            if (string.IsNullOrWhiteSpace(path)) return;
            _navigationService.NavigateTo<LibraryViewModel>(vm =>
            {
                if (vm is LibraryViewModel libVm) libVm.SelectLibraryByPath(path);
            });
        });
        ToggleLibraryPickerCommand = new RelayCommand(() => IsLibraryPickerOpen = !IsLibraryPickerOpen);
        // Closes the picker before leaving so it isn't still open when the user returns.
        ManageLibrariesCommand = new RelayCommand(() => { IsLibraryPickerOpen = false; _navigationService.NavigateTo("DirectoryStats"); });
        SubmitNewDirectoryCommand = new RelayCommand(SubmitNewDirectory);
        ConfirmYesCommand = new RelayCommand(ConfirmYes);
        ConfirmNoCommand = new RelayCommand(ConfirmNo);
        // Generated once at construction.
        PlayStoreQrImage = CreateQrBitmap(PlayStoreUrl);

        // Startup runs a network check, loads known devices and resumes listening when the saved
        // setting says it was on.
        RefreshNetworkHealth();
        RefreshDeviceList();
        // "== true" treats missing settings as not listening.
        if (_directoryConfigService.GetApplicationSettings()?.MobileListeningEnabled == true)
            _ = StartSyncAsync();
    }

    /// <summary>
    /// Saves only on an actual change; missing settings are skipped silently.
    /// </summary>
    private void SetMobileListeningEnabled(bool enabled)
    {
        var settings = _directoryConfigService.GetApplicationSettings();
        if (settings == null || settings.MobileListeningEnabled == enabled) return;
        settings.MobileListeningEnabled = enabled;
        _directoryConfigService.SaveApplicationSettings(settings);
    }

    /// <summary>
    /// Target checks and folder creation come first, so the server starts and the QR appears only
    /// for a usable destination; any later exception is logged and leaves State as it was.
    /// </summary>
    private async Task StartSyncAsync()
    {
        try
        {
            // Validate and prepare the destination before exposing the QR code. A rejected session must not be joinable.
            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                _dialogService.ShowError(Loc.MobTargetInvalid, Loc.MobTarget);
                return;
            }
            // Plain prefix test against the temp path, case-insensitive; any folder below it is
            // refused.
            if (OutputDirectory.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            {
                _dialogService.ShowError(Loc.MobTargetTemp, Loc.MobTarget);
                return;
            }
            try
            {
                // Folder creation runs on a pool thread; a failure shows the error and the server
                // never starts.
                await Task.Run(() => { if (!Directory.Exists(OutputDirectory)) Directory.CreateDirectory(OutputDirectory); });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to create mobile receive target directory {OutputDirectory}", OutputDirectory);
                _dialogService.ShowError(string.Format(Loc.OrgCreateTargetError, ex.Message), Loc.OrgCreateTargetErrorTitle);
                return;
            }

            // The previous session's strip and map are emptied before a new listener can deliver
            // anything.
            ReceivedPhotos.Clear();
            _receivedPhotosByAssetId.Clear();
            _directoryConfigService.SaveConfiguration();

            _serverCts = new CancellationTokenSource();
            // StartAsync runs on a pool thread; the fixed 150 ms pause comes before LocalIpAddress
            // and Port are read, and a server that failed by then is reported below.
            var serverTask = Task.Run(() => _service.StartAsync(_serverCts.Token));
            await Task.Delay(150);
            if (serverTask.IsFaulted) await serverTask;

            ServerAddress = $"{_service.LocalIpAddress}:{_service.Port}";
            var payload = _service.BuildQrPayload();
            QrPayload = payload;
            GenerateQrCode(payload);

            // Entering WaitingForScan starts network polling through the State setter, and the
            // listening flag is saved so the next launch restarts the server.
            State = MobileViewState.WaitingForScan;
            SetMobileListeningEnabled(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start receive server");
        }
    }

    /// <summary>
    /// Accepts the connection at once by completing args.Accepted with true before any UI work,
    /// then on the UI thread clears pending-confirmation state, registers the device and resets all
    /// session counters and timers.
    /// </summary>
    private void OnDeviceConnecting(object? sender, DeviceConnectingEventArgs args)
    {
        var deviceId = args.DeviceId;
        // A blank reported name falls back to the registry's display name for the id.
        var deviceName = !string.IsNullOrWhiteSpace(args.DeviceName)
            ? args.DeviceName
            : _deviceRegistry.GetDisplayName(deviceId);
        var mobileOs = args.MobileOs;

        args.Accepted.TrySetResult(true);

        PostToUiThreadAsync(async () =>
        {
            _pendingDeviceId = null;
            _pendingTcs = null;
            PendingDeviceName = null;
            PendingMobileOs = null;
            try
            {
                // Counters are assigned to fields directly, so no change notifications are raised
                // for them here.
                _totalBytesReceived = 0;
                _totalPhotosSession = 0;
                _lastReceivedFileName = string.Empty;
                _currentTransferFileName = string.Empty;
                _currentTransferAssetId = null;
                _currentTransferPercent = 0;
                _isTransferring = false;
                _speedBytesPerSec = 0;
                _speedPhotosPerSec = 0;
                _sessionEstimatedTotal = 0;
                _progressPercent = 0;
                // Session start and last stats tick share one value, so the first stats interval
                // is measured from the connection.
                _sessionStartTick = GetCurrentTick();
                _totalActiveMs = 0;
                _lastActivityTick = null;
                _lastStatsTick = _sessionStartTick;
                _activeTransfers = 0;
                _sessionLibraryName = null;
                _sessionLibraryPath = null;
                _lastReceivedFolder = null;
                // The old stats timer, if any, is disposed before a fresh one-second repeating
                // timer replaces it.
                _statsTimer?.Dispose();
                _statsTimer = new System.Timers.Timer(1000) { AutoReset = true };
                _statsTimer.Elapsed += OnStatsTick;
                _statsTimer.Start();
                // Registered after the reset, since the phone's next request (a batch) may arrive
                // while this awaits. Devices without an id are not registered and show the
                // reported name or "Unknown".
                if (!string.IsNullOrEmpty(deviceId))
                {
                    await _deviceRegistry.RegisterOrUpdateAsync(deviceId, deviceName, mobileOs);
                    CurrentDeviceName = _deviceRegistry.GetDisplayName(deviceId);
                }
                else
                {
                    CurrentDeviceName = deviceName ?? "Unknown";
                }
                CurrentMobileOs = mobileOs;
                StatusMessage = $"{Loc.MobileConnected} — {Loc.MobileWaitingPhotos}";
                State = MobileViewState.Syncing;
                _expiryTimer?.Dispose();
                // Fires once, an hour after the connection; its callback returns to the UI thread
                // before stopping the server and returning to Idle.
                _expiryTimer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds) { AutoReset = false };
                _expiryTimer.Elapsed += (_, _) => PostToUiThread(() => { StopServer(); RefreshDeviceList(); State = MobileViewState.Idle; });
                _expiryTimer.Start();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize sync state for known device");
            }
        });
    }

    /// <summary>
    /// The listening flag is cleared first so a cancelled session does not auto-start next launch;
    /// any waiting handshake is answered false, and the summary is built before the map is cleared
    /// because its photo count reads that map.
    /// </summary>
    private void CancelSync()
    {
        SetMobileListeningEnabled(false);
        // Unblock any waiting handshake and return to idle before tearing down
        // the listener.
        _pendingTcs?.TrySetResult(false);
        _pendingTcs = null;
        BuildSummary();

        // Remove any thumb reservations the user never got to (aborted before transfer started)
        for (int i = ReceivedPhotos.Count - 1; i >= 0; i--)
        {
            if (ReceivedPhotos[i].IsPlaceholder)
                ReceivedPhotos.RemoveAt(i);
        }
        _receivedPhotosByAssetId.Clear();

        StopServer();
        RefreshDeviceList();
        // The summary screen appears only when at least one file completed; otherwise the screen
        // goes straight back to Idle.
        State = SummaryPhotoCount > 0 ? MobileViewState.Summary : MobileViewState.Idle;
    }

    /// <summary>
    /// Copies the pending device fields first because they are cleared right after the handshake is
    /// answered true, then runs the same registration and session reset as OnDeviceConnecting.
    /// </summary>
    private async Task AcceptConnectionAsync()
    {
        var deviceId = _pendingDeviceId;
        var deviceName = _pendingDeviceName;
        var mobileOs = _pendingMobileOs;

        // Set TCS here — this is when the mobile gets "connected" from the user's perspective
        _pendingTcs?.TrySetResult(true);
        _pendingTcs = null;

        PendingDeviceName = null;
        PendingMobileOs = null;
        _pendingDeviceId = null;
        
        if (!string.IsNullOrEmpty(deviceId))
        {
            await _deviceRegistry.RegisterOrUpdateAsync(deviceId, deviceName, mobileOs);
            CurrentDeviceName = _deviceRegistry.GetDisplayName(deviceId);
        }
        else
        {
            CurrentDeviceName = deviceName ?? "Unknown";
        }
        _totalBytesReceived = 0;
        _totalPhotosSession = 0;
        _lastReceivedFileName = string.Empty;
        _currentTransferFileName = string.Empty;
        _currentTransferAssetId = null;
        _currentTransferPercent = 0;
        _isTransferring = false;
        _speedBytesPerSec = 0;
        _speedPhotosPerSec = 0;
        _sessionEstimatedTotal = 0;
        _progressPercent = 0;
        _sessionStartTick = GetCurrentTick();
        _totalActiveMs = 0;
        _lastActivityTick = null;
        _lastStatsTick = _sessionStartTick;
        _activeTransfers = 0;
        _sessionLibraryName = null;
        _sessionLibraryPath = null;
        _lastReceivedFolder = null;
        _statsTimer?.Dispose();
        _statsTimer = new System.Timers.Timer(1000) { AutoReset = true };
        _statsTimer.Elapsed += OnStatsTick;
        _statsTimer.Start();
        CurrentMobileOs = mobileOs;
        StatusMessage = $"{Loc.MobileConnected} — {Loc.MobileWaitingPhotos}";
        State = MobileViewState.Syncing;
        _expiryTimer?.Dispose();
        _expiryTimer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds) { AutoReset = false };
        _expiryTimer.Elapsed += (_, _) => PostToUiThread(() => { StopServer(); RefreshDeviceList(); State = MobileViewState.Idle; });
        _expiryTimer.Start();
    }

    /// <summary>
    /// Answers the handshake false and returns to WaitingForScan, so the QR code stays up for
    /// another scan.
    /// </summary>
    private void RejectConnection()
    {
        _pendingTcs?.TrySetResult(false);
        _pendingTcs = null;
        PendingDeviceName = null;
        PendingMobileOs = null;
        _pendingDeviceId = null;
        State = MobileViewState.WaitingForScan;
    }

    /// <summary>
    /// Disposes both timers, cancels the server token, stops the service, clears QR, address and
    /// code, and closes both sticky dialogs.
    /// </summary>
    private void StopServer()
    {
        _statsTimer?.Dispose(); _statsTimer = null;
        _expiryTimer?.Dispose(); _expiryTimer = null;
        _serverCts?.Cancel();
        _service.Stop();
        QrCodeImage = null;
        QrPayload = string.Empty;
        ServerAddress = string.Empty;
        PairingCode = string.Empty;
        IsTransferring = false;
        _pairingCodeDialog?.Close(); _pairingCodeDialog = null;
        // Clearing the remembered code lets the same code open its dialog again on the next
        // pairing.
        _displayedPairingCode = null; // reset so the next pair triggers fresh
        _selectPhotosDialog?.Close(); _selectPhotosDialog = null;
    }

    /// <summary>
    /// Stopwatch timestamps; virtual so a subclass can supply its own clock.
    /// </summary>
    protected virtual long GetCurrentTick() => Stopwatch.GetTimestamp();
    /// <summary>
    /// Converts a tick difference to milliseconds; with a frequency of 10,000,000, a difference of
    /// 5,000,000 ticks is 500 ms.
    /// </summary>
    private static double ElapsedMs(long fromTick, long toTick) => (toTick - fromTick) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Runs on a timer thread every second. With ticks one second apart, an event 2 s before the
    /// tick adds about 1000 ms of active time and one 4 s before adds nothing; 52,428,800 bytes
    /// over 10,000 active ms gives 5,242,880 B/s, shown as "5.0 MB/s" and "300" MB per minute.
    /// </summary>
    protected virtual void OnStatsTick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        var tick = GetCurrentTick();
        var elapsedMs = ElapsedMs(_lastStatsTick, tick);
        _lastStatsTick = tick;

        if (_lastActivityTick != null && ElapsedMs(_lastActivityTick.Value, tick) <= IdleThresholdMs)
            _totalActiveMs += elapsedMs;

        _speedBytesPerSec = _totalActiveMs > 0 ? _totalBytesReceived * 1000.0 / _totalActiveMs : 0;
        _speedPhotosPerSec = _totalActiveMs > 0 ? _totalPhotosSession * 1000.0 / _totalActiveMs : 0;

        // Formatting and notifications are posted so bound properties change on the UI thread.
        PostToUiThread(() =>
        {
            SpeedMbFormatted = $"{(_speedBytesPerSec / 1_048_576.0).ToString("F1", CultureInfo.InvariantCulture)} MB/s";
            SpeedPhotosFormatted = $"{_speedPhotosPerSec.ToString("F1", CultureInfo.InvariantCulture)} ph/s";
            SpeedPhPerMin = (_speedPhotosPerSec * 60).ToString("F0", CultureInfo.InvariantCulture);
            SpeedMbPerMin = (_speedBytesPerSec * 60 / 1_048_576.0).ToString("F0", CultureInfo.InvariantCulture);
            OnPropertyChanged(nameof(SpeedMbPerSec));
            OnPropertyChanged(nameof(TotalSizeFormatted));
            OnPropertyChanged(nameof(ReceivedSizeText));
            OnPropertyChanged(nameof(EtaText));
            OnPropertyChanged(nameof(HasEta));
            OnPropertyChanged(nameof(EtaAndReceivedText));
            OnPropertyChanged(nameof(ReceivedCount));
        });
    }

    /// <summary>
    /// Last code shown in the dialog; compared and set on the event thread before posting, so
    /// repeated events with the same code are dropped.
    /// </summary>
    private string? _displayedPairingCode;

    private void OnPairingCodeGenerated(object? sender, PairingCodeGeneratedEventArgs args)
    {
        // Only re-open the dialog when the code actually changes.
        if (string.Equals(_displayedPairingCode, args.PairingCode, StringComparison.Ordinal))
            return;
        _displayedPairingCode = args.PairingCode;

        PostToUiThread(() =>
        {
            PairingCode = args.PairingCode;
            // Blank device names fall back to a fixed English phrase.
            var name = !string.IsNullOrWhiteSpace(args.DeviceName) ? args.DeviceName : "your mobile device";
            _pairingCodeDialog?.Close();
            _pairingCodeDialog = _dialogService.ShowStickyMessage(
                $"{Loc.MobEnterCodeMessage} {name}.\n\n{args.PairingCode}", Loc.MobEnterCodeTitle);
        });
    }

    /// <summary>
    /// Swaps the pairing-code dialog for the select-photos prompt, and when the paired id is the
    /// one the user just accepted as new, asks whether it is a new device or replaces a known one.
    /// </summary>
    private void OnDevicePaired(object? sender, DevicePairedEventArgs args)
    {
        PostToUiThreadAsync(async () =>
        {
            _pairingCodeDialog?.Close(); _pairingCodeDialog = null;
            _displayedPairingCode = null; // allow a future re-pair to re-open
            _selectPhotosDialog?.Close();
            _selectPhotosDialog = _dialogService.ShowStickyMessage(
                $"{Loc.MobSelectPhotosMessage} {(!string.IsNullOrWhiteSpace(args.DeviceName) ? args.DeviceName : Loc.MobYourDevice)}.", Loc.MobSelectPhotosTitle);

            if (string.Equals(_pendingNewDeviceId, args.DeviceId, StringComparison.Ordinal))
            {
                _pendingNewDeviceId = null;
                await ResolveNewDeviceIdentityAsync(args.DeviceId, args.DeviceName);
            }
        });
    }

    /// <summary>
    /// Offers every other registered device as a replacement target after returning the screen to
    /// Idle. A null result means dismissed; a new device just gets the chosen name. A replacement,
    /// once confirmed, merges the old device's history into the new id, deletes the old history,
    /// copies the old stored name over and deletes the old device, so history is merged before
    /// anything is deleted.
    /// </summary>
    private async Task ResolveNewDeviceIdentityAsync(string deviceId, string? mobileReportedName)
    {
        // The device itself is left out so it cannot be chosen to replace itself.
        var otherDevices = _deviceRegistry.GetAllDevices()
            .Where(d => !string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal))
            .Select(d => (d.DeviceId, d.DisplayName))
            .ToList();

        RefreshDeviceList();
        State = MobileViewState.Idle;

        // Prefer the device-reported name over the registry's display name
        var defaultName = !string.IsNullOrWhiteSpace(mobileReportedName) ? mobileReportedName : _deviceRegistry.GetDisplayName(deviceId);
        var result = await _dialogService.ShowDeviceIdentityDialogAsync(
            Loc.MobNewOrReplaceTitle, Loc.MobNewOrReplaceMessage, Loc.MobNewDeviceOption, defaultName, otherDevices);

        if (result is null) return;

        if (result.IsNewDevice)
        {
            await _deviceRegistry.SetNameAsync(deviceId, result.NewDeviceName);
            RefreshDeviceList();
            return;
        }

        var targetId = result.ReplaceDeviceId!;
        var targetName = _deviceRegistry.GetDisplayName(targetId);

        if (!await _dialogService.ShowConfirmationAsync(
                string.Format(Loc.MobReplaceConfirmMessage, targetName), Loc.MobReplaceConfirmTitle))
            return;

        // First throws if the target id is no longer registered; it takes the stored Name rather
        // than the display name.
        var targetDeviceName = _deviceRegistry.GetAllDevices().First(d => d.DeviceId == targetId).Name;

        await _mobileHistory.MergeHistoryAsync(targetId, deviceId);
        await _mobileHistory.DeleteHistoryAsync(targetId);
        await _deviceRegistry.SetNameAsync(deviceId, targetDeviceName);
        await _deviceRegistry.DeleteDeviceAsync(targetId);
        RefreshDeviceList();
    }

    /// <summary>
    /// Shows the reported name or the first 8 characters of the id, remembers the id only on
    /// acceptance, and always completes args.Accepted with the user's answer.
    /// </summary>
    private void OnDevicePairingRequested(object? sender, DevicePairingRequestEventArgs args)
    {
        PostToUiThreadAsync(async () =>
        {
            var displayDev = !string.IsNullOrWhiteSpace(args.DeviceName) ? args.DeviceName : (args.DeviceId.Length >= 8 ? args.DeviceId.Substring(0, 8) : args.DeviceId);
            var message = string.Format(Loc.MobNewDeviceMessage, displayDev);
            var accepted = await _dialogService.ShowConfirmationAsync(message, Loc.MobNewDeviceTitle);
            if (accepted) _pendingNewDeviceId = args.DeviceId;
            args.Accepted.TrySetResult(accepted);
        });
    }

    /// <summary>
    /// Asks whether to choose a root folder for mobile libraries, then opens a folder picker;
    /// declining, a blank pick or any exception completes RootDirectory with null, so the waiting
    /// service always gets an answer.
    /// </summary>
    private void OnMobileLibraryRootRequested(object? sender, MobileLibraryRootRequestedEventArgs args)
    {
        PostToUiThreadAsync(async () =>
        {
            try
            {
                var deviceName = string.IsNullOrEmpty(args.DeviceId)
                    ? CurrentDeviceName
                    : _deviceRegistry.GetDisplayName(args.DeviceId);
                var message = string.Format(Loc.MobLibRootAskMessage, deviceName, args.LibraryName);
                var chosen = await _dialogService.ShowConfirmationAsync(message, Loc.MobLibRootAskTitle)
                    ? await _dialogService.BrowseFolderAsync(Loc.MobLibRootPickTitle)
                    : null;
                args.RootDirectory.TrySetResult(string.IsNullOrWhiteSpace(chosen) ? null : chosen);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Mobile libraries root prompt failed");
                args.RootDirectory.TrySetResult(null);
            }
        });
    }

    /// <summary>
    /// The notice appears once; the flag is saved before the message is shown so later creations
    /// skip it.
    /// </summary>
    private void OnMobileLibraryCreated(object? sender, MobileLibraryCreatedEventArgs args)
    {
        PostToUiThread(() =>
        {
            var settings = _directoryConfigService.GetApplicationSettings();
            if (settings.HasShownMobileLibrariesRootNotice)
                return;
            settings.HasShownMobileLibrariesRootNotice = true;
            _directoryConfigService.SaveApplicationSettings(settings);
            _dialogService.ShowMessage(
                string.Format(Loc.MobLibCreatedMessage, args.LibraryName, args.RootDirectory, args.DirectoryPath),
                Loc.MobLibCreatedTitle, "OK");
        });
    }

    /// <summary>
    /// Copies the QR payload through the main window's clipboard; when there is no desktop
    /// lifetime, window or clipboard the null-coalescing makes the copy a no-op that still shows
    /// the copied label. A thrown error leaves the label unchanged, and success reverts it after 2
    /// seconds.
    /// </summary>
    private async Task CopyPayloadAsync()
    {
        try
        {
            await ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard?.SetTextAsync(QrPayload) ?? Task.CompletedTask);
            CopyButtonLabel = "✓ Copied";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Clipboard copy failed");
            return;
        }
        await Task.Delay(2000);
        CopyButtonLabel = "Copy";
    }

    /// <summary>
    /// The photo count comes from the session map and falls back to the visible strip only when the
    /// map is empty. Duration spans session start to now with idle time: 3725 s gives "1h 02m", 75
    /// s gives "1m 15s", 42 s gives "42s".
    /// </summary>
    private void BuildSummary()
    {
        SummaryDeviceName = CurrentDeviceName;
        SummaryPhotoCount = _receivedPhotosByAssetId.Count > 0
            ? _receivedPhotosByAssetId.Count(p => !p.Value.IsPlaceholder)
            : ReceivedPhotos.Count(p => !p.IsPlaceholder);
        SummaryTotalSize = FormatBytes(_totalBytesReceived);
        SummarySpeedPhotos = SpeedPhotosFormatted;
        SummarySpeedMb = SpeedMbFormatted;
        var elapsed = TimeSpan.FromMilliseconds(ElapsedMs(_sessionStartTick, GetCurrentTick()));
        SummaryDuration = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes:D2}m"
            : elapsed.TotalMinutes >= 1 ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds:D2}s"
                                        : $"{elapsed.Seconds}s";
    }

    /// <summary>
    /// Binary thresholds with invariant formatting: 1,572,864 bytes gives "1.5 MB", 3072 gives "3
    /// KB" and 512 gives "512 B".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_073_741_824 => FormattableString.Invariant($"{bytes / 1_073_741_824.0:F1} GB"),
        >= 1_048_576 => FormattableString.Invariant($"{bytes / 1_048_576.0:F1} MB"),
        >= 1024 => FormattableString.Invariant($"{bytes / 1024.0:F0} KB"),
        _ => FormattableString.Invariant($"{bytes} B"),
    };

    /// <summary>
    /// Marks activity on the event thread, then adds a placeholder for each announced item not yet
    /// known. Walking backwards while inserting at 0 keeps batch order on top: items A, B, C are
    /// inserted as C, B, A and read A, B, C.
    /// </summary>
    private void OnBatchTransferStarted(object? sender, BatchTransferStartedInfo info)
    {
        _lastActivityTick = GetCurrentTick();
        PostToUiThread(() =>
        {
            _selectPhotosDialog?.Close();
            _selectPhotosDialog = null;
            var displayName = string.IsNullOrEmpty(info.DeviceId) ? "Unknown" : _deviceRegistry.GetDisplayName(info.DeviceId);
            for (int i = info.Items.Count - 1; i >= 0; i--)
            {
                var media = info.Items[i];
                if (!_receivedPhotosByAssetId.ContainsKey(media.AssetId))
                {
                    var photo = new ReceivedPhotoItem(media.AssetId, media.FileName, displayName, isVideo: media.IsVideo);
                    _receivedPhotosByAssetId[media.AssetId] = photo;
                    ReceivedPhotos.Insert(0, photo);
                }
            }
            TrimThumbnails();
            // The estimate grows by the announced count, even when some items already had entries.
            EstimatedTotal += info.Count;
            // The batch names the library it is stored in; OpenFolder and the saved-to folder use
            // this path before OutputDirectory.
            SessionLibraryName = info.LibraryName;
            SessionLibraryPath = info.LibraryPath;
            StatusMessage = $"{ReceivedCount} {Loc.MobilePhotosReceived}";
            OnPropertyChanged(nameof(HasReceivedPhotos));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(ReceivedCount));
            OnPropertyChanged(nameof(ProgressCountFormatted));
            RaiseProgressChanged();
        });
    }

    /// <summary>
    /// The newest started transfer becomes the one whose name and percent the header shows; its
    /// placeholder moves to the top and loses its trimmed mark, and a transfer without a
    /// placeholder gets a new item and raises the estimate by one.
    /// </summary>
    private void OnPhotoTransferStarted(object? sender, PhotoTransferStartedInfo info)
    {
        Interlocked.Increment(ref _activeTransfers);
        _lastActivityTick = GetCurrentTick();
        // Any transfer start means the phone is sending, so the select-photos prompt is closed.
        PostToUiThread(() => {
            _selectPhotosDialog?.Close();
            _selectPhotosDialog = null;
            CurrentTransferFileName = info.FileName;
            _currentTransferAssetId = info.AssetId;
            CurrentTransferPercent = 0;
            OnPropertyChanged(nameof(HasCurrentTransfer));
            OnPropertyChanged(nameof(ReceivingFileText));
            IsTransferring = true;

            if (!string.IsNullOrEmpty(info.AssetId) && _receivedPhotosByAssetId.TryGetValue(info.AssetId, out var existingPlaceholder))
            {
                var item = existingPlaceholder;
                item.StartTransfer();
                if (item.IsTrimmed)
                    item.ResetTrimmed();
                ReceivedPhotos.Remove(item);
                ReceivedPhotos.Insert(0, item);
                TrimThumbnails();
            }
            else
            {
                var displayName = string.IsNullOrEmpty(info.DeviceId) ? "Unknown" : _deviceRegistry.GetDisplayName(info.DeviceId);
                // Without an asset id the item is keyed by the transfer id's text, so later
                // progress events with an asset id will not match it.
                var item = new ReceivedPhotoItem(string.IsNullOrEmpty(info.AssetId) ? info.TransferId.ToString() : info.AssetId, info.FileName, displayName, info.IsVideo, info.TransferId);
                item.StartTransfer();
                _receivedPhotosByAssetId[item.AssetId] = item;
                ReceivedPhotos.Insert(0, item);
                EstimatedTotal++;
                TrimThumbnails();
            }

            OnPropertyChanged(nameof(HasReceivedPhotos));
            OnPropertyChanged(nameof(TotalCount));
        });
    }

    /// <summary>
    /// Progress is scaled by 100 and rounded, so 0.456 reads 46%; every matching item shows its own
    /// progress, but only the current asset moves the header percent.
    /// </summary>
    private void OnPhotoTransferProgressed(object? sender, PhotoTransferProgressedInfo info)
    {
        _lastActivityTick = GetCurrentTick();
        PostToUiThread(() => {
            if (!string.IsNullOrEmpty(info.AssetId) && _receivedPhotosByAssetId.TryGetValue(info.AssetId, out var item))
            {
                item.SetProgress(info.Progress);
                if (info.AssetId == _currentTransferAssetId)
                    CurrentTransferPercent = (int)Math.Round(info.Progress * 100);
            }
        });
    }

    /// <summary>
    /// The active count is decremented on the event thread, then on the UI thread the device is
    /// registered, the placeholder completed or a fallback item created, and size, counters and
    /// saved-to folder updated.
    /// </summary>
    private void OnPhotoReceived(object? sender, PhotoReceivedInfo info)
    {
        _lastActivityTick = GetCurrentTick();
        // The check keeps the counter from going below zero when a completion arrives without a
        // matching start.
        if (_activeTransfers > 0) Interlocked.Decrement(ref _activeTransfers);

        PostToUiThreadAsync(async () => {
            if (!string.IsNullOrEmpty(info.DeviceId))
                await _deviceRegistry.RegisterOrUpdateAsync(info.DeviceId);
            var displayName = string.IsNullOrEmpty(info.DeviceId) ? "Unknown" : _deviceRegistry.GetDisplayName(info.DeviceId);

            ReceivedPhotoItem item;
            var key = string.IsNullOrEmpty(info.AssetId) ? info.TransferId.ToString() : info.AssetId;
            if (_receivedPhotosByAssetId.TryGetValue(key, out var existingPlaceholder))
            {
                item = existingPlaceholder;
                item.Complete(info.FilePath, info.ReceivedAt, info.ThumbPath);
                if (item.IsTrimmed) item.ResetTrimmed();
                ReceivedPhotos.Remove(item);
                ReceivedPhotos.Insert(0, item);
            }
            else
            {
                // Fallback: no known AssetId
                item = new ReceivedPhotoItem(info.FileName, info.FilePath, info.ReceivedAt, displayName, info.ThumbPath)
                {
                    AssetId = key,
                    TransferId = info.TransferId,
                };
                // A fallback item is keyed by its asset id, or its transfer id's text when it has
                // none, and adds one to the estimate.
                _receivedPhotosByAssetId[item.AssetId] = item;
                ReceivedPhotos.Insert(0, item);
                EstimatedTotal++;
            }
            TrimThumbnails();

            // The thumbnail loads without being awaited; the strip shows the item at once.
            item.LoadThumbnailAsync(); // fire-and-forget

            // The size is read from disk after the save, so a path that no longer exists adds
            // nothing.
            if (File.Exists(info.FilePath))
                _totalBytesReceived += new FileInfo(info.FilePath).Length;

            _totalPhotosSession++;
            LastReceivedFileName = info.FileName;
            // While other transfers still run, the current name stays; with none left the header
            // shows the waiting text.
            CurrentTransferFileName = _activeTransfers > 0 ? _currentTransferFileName : string.Empty;
            IsTransferring = _activeTransfers > 0;
            if (_activeTransfers <= 0) _currentTransferAssetId = null;

            // Path relative to the session library or output folder: a file in Lib\Trips\Beach
            // gives "Trips\Beach", shown as "Trips › Beach"; "." means the library root and a
            // leading ".." means outside it, and both give no detail.
            var dir = Path.GetDirectoryName(info.FilePath);
            var baseDir = SessionLibraryPath is { Length: > 0 } sp ? sp : OutputDirectory;
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(baseDir))
            {
                var rel = Path.GetRelativePath(baseDir, dir);
                _lastReceivedFolder = rel is "." or "" || rel.StartsWith("..", StringComparison.Ordinal)
                    ? null
                    : rel.Replace('\\', '›').Replace('/', '›').Replace("›", " › ");
            }

            StatusMessage = $"{ReceivedCount} {Loc.MobilePhotosReceived}";
            OnPropertyChanged(nameof(HasReceivedPhotos));
            OnPropertyChanged(nameof(HasLastFile));
            OnPropertyChanged(nameof(HasCurrentTransfer));
            OnPropertyChanged(nameof(ReceivingFileText));
            OnPropertyChanged(nameof(ReceivedPhotoCount));
            OnPropertyChanged(nameof(ReceivedVideoCount));
            OnPropertyChanged(nameof(SavedToDetail));
            OnPropertyChanged(nameof(HasSavedToDetail));
            OnPropertyChanged(nameof(TotalSizeFormatted));
            OnPropertyChanged(nameof(ReceivedSizeText));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(ReceivedCount));
            OnPropertyChanged(nameof(ProgressCountFormatted));
            RaiseProgressChanged();
        });
    }

    /// <summary>
    /// Rebuilds the bound list from the registry each time, handing every item the rename and
    /// forget callbacks.
    /// </summary>
    private void RefreshDeviceList()
    {
        KnownDevices.Clear();
        var devices = _deviceRegistry.GetAllDevices();
        foreach (var d in devices)
            KnownDevices.Add(new DeviceItemViewModel(d, RenameDeviceAsync, ForgetDeviceAsync));
        OnPropertyChanged(nameof(HasKnownDevices));
    }

    private async Task RenameDeviceAsync(string deviceId, string name)
    {
        await _deviceRegistry.SetNameAsync(deviceId, name);
        RefreshDeviceList();
    }

    /// <summary>
    /// History is deleted before the device record, and only after the user confirms.
    /// </summary>
    private async Task ForgetDeviceAsync(string deviceId)
    {
        var name = _deviceRegistry.GetDisplayName(deviceId);
        if (!await _dialogService.ShowConfirmationAsync(string.Format(Loc.MobForgetMessage, name), Loc.MobForgetTitle))
            return;
        await _mobileHistory.DeleteHistoryAsync(deviceId);
        await _deviceRegistry.DeleteDeviceAsync(deviceId);
        RefreshDeviceList();
    }

    /// <summary>
    /// Opens the session library if known, else the output folder, and does nothing if the folder
    /// does not exist.
    /// </summary>
    private void OpenFolder()
    {
        var dir = SessionLibraryPath is { Length: > 0 } sp ? sp : OutputDirectory;
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            ShellCommands.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
    }

    /// <summary>
    /// Unlike OpenFolder, this creates the folder first; creation or launch failures show the same
    /// error as StartSyncAsync.
    /// </summary>
    private void OpenOutputDirectory()
    {
        if (string.IsNullOrWhiteSpace(OutputDirectory)) return;
        try
        {
            Directory.CreateDirectory(OutputDirectory);
            ShellCommands.Start(new ProcessStartInfo { FileName = OutputDirectory, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open output directory {OutputDirectory}", OutputDirectory);
            _dialogService.ShowError(string.Format(Loc.OrgCreateTargetError, ex.Message), Loc.OrgCreateTargetErrorTitle);
        }
    }

    /// <summary>
    /// An already-registered folder only shows a toast and leaves OutputDirectory as it is; a newly
    /// added one goes through ChooseLibrary and its default prompt.
    /// </summary>
    private async Task BrowseOutputDirectoryAsync()
    {
        var selectedPath = await _dialogService.BrowseFolderAsync("Select mobile receive target folder");
        if (string.IsNullOrWhiteSpace(selectedPath)) return;
        var library = _libraryService.AddOrGet(selectedPath, out var wasAdded, NewLibraryLayout);
        IsLibraryPickerOpen = false;
        if (!wasAdded) { ShowToast(string.Format(Loc.LibExistsToastFormat, library.Name)); return; }
        ChooseLibrary(library);
    }

    /// <summary>
    /// Marks the default and auto flags on each option, reapplies the current filter and selection,
    /// and raises the badges that depend on the default library.
    /// </summary>
    private void RebuildLibraryOptions()
    {
        var defaultId = _libraryService.DefaultLibrary?.Id;
        var isDefaultAuto = _libraryService.IsDefaultAuto;
        _allLibraryOptions.Clear();
        foreach (var lib in _libraryService.Libraries)
            _allLibraryOptions.Add(new LibraryPickerItemViewModel(lib, lib.Id == defaultId, isDefaultAuto, OnLibraryPicked));
        ApplyLibraryFilter();
        UpdateLibrarySelection();
        OnPropertyChanged(nameof(OutputDisplayName));
        OnPropertyChanged(nameof(IsOutputDefault));
        OnPropertyChanged(nameof(IsOutputDefaultAuto));
        OnPropertyChanged(nameof(DefaultBadgeText));
    }

    /// <summary>
    /// Trailing separators are trimmed on both sides and the comparison ignores case, so
    /// "D:\Photos\" matches "D:\Photos"; only options currently shown are updated.
    /// </summary>
    private void UpdateLibrarySelection()
    {
        var normalizedOutput = OutputDirectory.TrimEnd('\\', '/');
        foreach (var option in LibraryOptions)
            option.IsSelected = string.Equals(option.Path.TrimEnd('\\', '/'), normalizedOutput, StringComparison.OrdinalIgnoreCase);
    }

    private void OnLibraryPicked(LibraryPickerItemViewModel item)
    {
        // A library removed since the picker was built is ignored.
        if (_libraryService.FindById(item.Id) is not { } library) return;
        IsLibraryPickerOpen = false;
        ChooseLibrary(library);
    }

    /// <summary>
    /// The previous library is looked up before OutputDirectory changes. Re-picking the current
    /// library never prompts; otherwise the first-use prompt shows until answered, and later a
    /// change-default prompt shows when asking is enabled and another library is default.
    /// </summary>
    private void ChooseLibrary(LibraryEntry library)
    {
        var previous = _libraryService.FindByPath(OutputDirectory);
        _libraryService.Touch(library.Id);
        OutputDirectory = library.DirectoryPath;
        if (previous?.Id == library.Id) return;

        if (!_libraryService.HasAnsweredDefaultPrompt)
        {
            _pendingConfirmLibrary = library;
            IsConfirmDialogFirstUse = true;
            ConfirmChosenName = library.Name; ConfirmChosenPath = library.DirectoryPath;
            ConfirmDontAskAgain = false; IsConfirmDialogVisible = true;
        }
        else if (_libraryService.AskToChangeDefault && _libraryService.DefaultLibrary is { } def && def.Id != library.Id)
        {
            _pendingConfirmLibrary = library;
            IsConfirmDialogFirstUse = false;
            ConfirmChosenName = library.Name; ConfirmChosenPath = library.DirectoryPath;
            ConfirmCurrentName = def.Name; ConfirmCurrentPath = def.DirectoryPath;
            ConfirmDontAskAgain = false; IsConfirmDialogVisible = true;
        }
    }

    /// <summary>
    /// Makes the pending library the default and confirms with a toast.
    /// </summary>
    private void ConfirmYes()
    {
        IsConfirmDialogVisible = false;
        if (_pendingConfirmLibrary is not { } library) return;
        _libraryService.SetDefault(library.Id);
        ShowToast(string.Format(Loc.LibDefaultToastFormat, library.Name));
        _pendingConfirmLibrary = null;
    }

    /// <summary>
    /// A first-use No records the prompt as answered so it does not return; a later No turns off
    /// future prompts only when the don't-ask box is ticked.
    /// </summary>
    private void ConfirmNo()
    {
        IsConfirmDialogVisible = false;
        if (IsConfirmDialogFirstUse) _libraryService.MarkDefaultPromptAnswered();
        else if (ConfirmDontAskAgain) _libraryService.AskToChangeDefault = false;
        _pendingConfirmLibrary = null;
    }

    /// <summary>
    /// Each call cancels the previous delay, so only the newest toast hides the banner after 3.6
    /// seconds.
    /// </summary>
    private async void ShowToast(string text)
    {
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource(); _toastCts = cts;
        ToastText = text; IsToastVisible = true;
        try { await Task.Delay(TimeSpan.FromSeconds(3.6), cts.Token); if (!cts.IsCancellationRequested) IsToastVisible = false; }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Blank input is ignored; otherwise the box is cleared and the path goes through the same
    /// add-or-choose flow as browsing.
    /// </summary>
    private void SubmitNewDirectory()
    {
        var trimmed = NewDirectoryText.Trim();
        if (trimmed.Length == 0) return;
        NewDirectoryText = string.Empty;
        var library = _libraryService.AddOrGet(trimmed, out var wasAdded, NewLibraryLayout);
        IsLibraryPickerOpen = false;
        if (!wasAdded) { ShowToast(string.Format(Loc.LibExistsToastFormat, library.Name)); return; }
        ChooseLibrary(library);
    }

    /// <summary>
    /// The store URL is handed to the shell, which opens it in the default handler.
    /// </summary>
    private static void OpenPlayStore() =>
        ShellCommands.Start(new ProcessStartInfo { FileName = PlayStoreUrl, UseShellExecute = true });

    private void OpenNetworkSettings() =>
        ShellCommands.Start(new ProcessStartInfo { FileName = _networkWarningSettingsUri, UseShellExecute = true });

    private void RefreshNetworkHealth()
    {
        // Health checks can take seconds; never run them inline on the UI thread.
        if (_networkHealthRefreshRunning) return;
        // Started without awaiting; the guard flag blocks overlapping checks.
        _ = RefreshNetworkHealthAsync();
    }

    /// <summary>
    /// CheckHealth runs on a pool thread; both warnings are joined with a space, and the
    /// public-network case decides the settings page even when a VPN is also active.
    /// </summary>
    private async Task RefreshNetworkHealthAsync()
    {
        _networkHealthRefreshRunning = true;
        try
        {
            var status = await Task.Run(() => _networkHealth.CheckHealth());
            var issues = new List<string>();
            if (status.AllConnectedNetworksPublic) issues.Add(Loc.MobNetPublicWarn);
            if (status.HasActiveVpn) issues.Add(Loc.MobNetVpnWarn);
            NetworkWarningText = issues.Count > 0 ? string.Join(" ", issues) : null;
            NetworkWarningButtonText = issues.Count > 0 ? Loc.MobNetFix : null;
            _networkWarningSettingsUri = status.AllConnectedNetworksPublic ? "ms-settings:network-wifi" : "ms-settings:network-vpn";
        }
        finally { _networkHealthRefreshRunning = false; }
    }

    /// <summary>
    /// Entering WaitingForScan triggers an immediate check and then one every 5 seconds; any other
    /// state stops polling.
    /// </summary>
    private void UpdateNetworkHealthTimer()
    {
        if (IsWaitingForScan) { RefreshNetworkHealth(); if (!_networkHealthTimer.IsEnabled) _networkHealthTimer.Start(); }
        else _networkHealthTimer.Stop();
    }

    private void GenerateQrCode(string payload) => QrCodeImage = CreateQrBitmap(payload);

    /// <summary>
    /// Encodes at error-correction level Q with 10 pixels per module, black on white, and decodes
    /// the PNG bytes into a bitmap; any failure is logged and yields null.
    /// </summary>
    private Bitmap? CreateQrBitmap(string payload)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
            using var qr = new PngByteQRCode(data);
            using var stream = new MemoryStream(qr.GetGraphic(10, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 }));
            return new Bitmap(stream);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate QR code");
            return null;
        }
    }

    /// <summary>
    /// Drops items from the old end until the strip fits and unloads their thumbnails; they stay in
    /// _receivedPhotosByAssetId, so counts don't change and a later start or completion can bring
    /// them back to the top.
    /// </summary>
    public void TrimThumbnails()
    {
        while (ReceivedPhotos.Count > MaxVisibleThumbnails)
        {
            var last = ReceivedPhotos[ReceivedPhotos.Count - 1];
            ReceivedPhotos.RemoveAt(ReceivedPhotos.Count - 1);
            last.UnloadThumbnail();
        }
    }

    /// <summary>
    /// Advances by the timer interval, 0.05 s, per tick instead of measuring real time, so phase 0
    /// at 3.4 s lasts 68 ticks; past the last phase the index wraps from 3 to 0.
    /// </summary>
    private void OnExplainerTick(object? sender, EventArgs e)
    {
        if (IsExplainerPaused) return;
        var duration = ExplainerPhaseDurations[_explainerPhase];
        _explainerPhaseElapsed += _explainerTimer.Interval.TotalSeconds;
        if (_explainerPhaseElapsed >= duration)
        {
            _explainerPhaseElapsed = 0;
            ExplainerPhaseProgress = 0;
            ExplainerPhase = (_explainerPhase + 1) % ExplainerPhaseDurations.Length;
        }
        else
        {
            ExplainerPhaseProgress = _explainerPhaseElapsed / duration;
        }
    }
}
