/*
 * Acts as the shell's view model. It holds one instance of every page view model and swaps
 * CurrentViewModel when the navigation service raises NavigationRequested or ViewModelRequested,
 * posting each swap to the UI dispatcher. The constructor restores language, theme and last page
 * from the saved application settings, seeds the navigation history, wires change events and
 * starts a background update check. Every preference write goes through SavePreference, which
 * reloads and saves the whole settings document. The derived flags (active tab, drop overlay,
 * back/forward labels) are computed on read, so each state change must be followed by the matching
 * notify helper or the bindings keep showing stale values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Interfaces;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Services;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// Every page view model is injected once and reused for the whole session, so leaving a page and
/// coming back returns the same instance with its state intact.
/// </summary>
public class MainViewModel : BaseViewModel
{
    private readonly INavigationService _navigationService;
    private readonly IVelopackUpdateService _velopackUpdateService;
    private readonly IDirectoryConfigService _configService;
    private readonly HomeViewModel _homeViewModel;
    private readonly DirectorySelectionViewModel _directorySelectionViewModel;
    private readonly SummaryReportViewModel _summaryReportViewModel;
    private readonly HistoryViewModel _historyViewModel;
    private readonly AboutViewModel _aboutViewModel;
    private readonly SettingsViewModel _settingsViewModel;
    private readonly DirectoryStatisticsViewModel _directoryStatisticsViewModel;
    private readonly ShareViewModel _shareViewModel;
    private readonly LibraryViewModel _libraryViewModel;
    private readonly RecentSyncViewModel _recentSyncViewModel;
    private readonly MobileReceiveViewModel _mobileReceiveViewModel;
    private readonly MobileComingSoonViewModel _mobileComingSoonViewModel;
    private readonly AgentDownloadViewModel _agentDownloadViewModel;
    private readonly AgentInstalledViewModel _agentInstalledViewModel;
    private readonly MessagesViewModel _messagesViewModel;
    private readonly IMessageService _messageService;
    private readonly ILocalMessagesService _localMessagesService;
    /// <summary>
    /// The only mutable service field. InstallStartupUpdateAsync creates a new one for each
    /// install, and the RequestClose handler resets it to null, so UpdateProgressViewModel is null
    /// whenever no install panel is shown.
    /// </summary>
    private UpdateProgressViewModel _updateProgressViewModel;

    /// <summary>Import page — runs the copy through <see cref="ImportVerificationCoordinator"/>
    /// and exposes the verify-prompt state machine.</summary>
    public ImportViewModel ImportViewModel { get; }

    /// <summary>Progressive-scan banner host (no tab of its own).</summary>
    public LibraryScanStatusViewModel ScanStatus { get; }

    public ImportVerificationCoordinator Verification { get; }

    /// <summary>Delete-progress banner host. The running bar lives in the
    /// banner; the results window is opened from it and from the sidebar.</summary>
    public DeleteProgressViewModel DeleteStatus { get; }
    /// <summary>
    /// Stays null until the constructor assigns the restored page through the CurrentViewModel
    /// setter.
    /// </summary>
    private BaseViewModel _currentViewModel;

    public BaseViewModel CurrentViewModel
    {
        get => _currentViewModel;
        set
        {
            // SetProperty returns false when the same instance is assigned again, so navigating to
            // the page already shown skips the grid activation call and the toolbar notification.
            if (!SetProperty(ref _currentViewModel, value)) return;
            // The grid only soft-plays while actually on screen — see LibraryGrid.xaml.
            _libraryViewModel?.SetPageActive(ReferenceEquals(value, _libraryViewModel));
            // The navigation history is the Photos-grid selection toolbar's
            // "Back to results" row; leaving the grid must clear it.
            OnPropertyChanged(nameof(SelectionToolbar));
        }
    }

    /// <summary>The grid-selection toolbar host: whichever page's sub-view
    /// is active, if it has a selection bar (the Photos grid on the library
    /// and recent-additions pages); hidden everywhere else.</summary>
    public IGridSelectionViewModel SelectionToolbar => CurrentViewModel as IGridSelectionViewModel;

    /// <summary>
    /// Written only by the startup check: true when an update is found, false when none is. A check
    /// that throws leaves the flag at its previous value.
    /// </summary>
    private bool _isUpdateAvailable;

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        set => SetProperty(ref _isUpdateAvailable, value);
    }

    private bool _isStartupUpdateVisible;

    /// <summary>
    /// Set to true by the update check, and set back to false by the close command or at the start
    /// of an install.
    /// </summary>
    public bool IsStartupUpdateVisible
    {
        get => _isStartupUpdateVisible;
        set => SetProperty(ref _isStartupUpdateVisible, value);
    }

    private bool _isUpdateProgressVisible;

    /// <summary>
    /// True from the start of an install until the progress view model raises RequestClose.
    /// </summary>
    public bool IsUpdateProgressVisible
    {
        get => _isUpdateProgressVisible;
        set => SetProperty(ref _isUpdateProgressVisible, value);
    }

    private string _startupUpdateTitle = string.Empty;

    /// <summary>
    /// Stays empty until the update check finds a version; it is then set to fixed English text.
    /// </summary>
    public string StartupUpdateTitle
    {
        get => _startupUpdateTitle;
        set => SetProperty(ref _startupUpdateTitle, value);
    }

    private string _startupUpdateMessage = string.Empty;

    public string StartupUpdateMessage
    {
        get => _startupUpdateMessage;
        set => SetProperty(ref _startupUpdateMessage, value);
    }

    /// <summary>
    /// Has no setter because the backing field is swapped inside InstallStartupUpdateAsync and its
    /// close handler; those places raise this notification by hand.
    /// </summary>
    public UpdateProgressViewModel UpdateProgressViewModel => _updateProgressViewModel;

    /// <summary>
    /// The constructor writes this field directly, bypassing the setter, so the initial value
    /// raises no PropertyChanged.
    /// </summary>
    private bool _isDarkMode;

    public bool IsDarkMode
    {
        get => _isDarkMode;
        set
        {
            // ThemeName depends on IsDarkMode, so it is re-announced only when the value actually
            // flips.
            if (SetProperty(ref _isDarkMode, value))
                OnPropertyChanged(nameof(ThemeName));
        }
    }

    /// <summary>
    /// Resolved through Loc on every read, so the language handler in the constructor only has to
    /// re-announce ThemeName for the label to change language.
    /// </summary>
    public string ThemeName => IsDarkMode ? Loc.ThemeDark : Loc.ThemeLight;

    /// <summary>
    /// All commands are created once in the constructor. NavBack and NavForward must stay
    /// RelayCommand instances because NotifyNavHistoryChanged casts them to raise
    /// CanExecuteChanged.
    /// </summary>
    public ICommand NavigateToCommand { get; }
    public ICommand NavBackCommand { get; }
    public ICommand NavForwardCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand StartupUpdateCloseCommand { get; }
    public ICommand StartupUpdateInstallCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand ToggleLangCommand { get; }
    public ICommand SetLangEnCommand { get; }
    public ICommand SetLangFrCommand { get; }
    /// <summary>
    /// Takes a language code as its parameter and passes it unchecked to SetLanguage.
    /// </summary>
    public ICommand SetLanguageCommand { get; }

    // i18n: expose which language is active for the EN|FR toggle styling.
    // Properties (like IsDarkMode), not methods — Avalonia's compiled
    // bindings (x:Bool "IsFrench") bind to properties, no setter needed;
    // the backing Language is host-owned, this just reflects it.
    public bool IsFrench => LocalizationManager.Instance.IsFrench;

    /// <summary>
    /// Order matters here. Preferences are applied before the first CurrentViewModel is resolved,
    /// so the first page is built in the restored language. The history handlers are attached
    /// before SeedHistory, so any HistoryChanged it raises reaches NotifyNavHistoryChanged.
    /// </summary>
    public MainViewModel(
        INavigationService navigationService,
        IVelopackUpdateService velopackUpdateService,
        IDirectoryConfigService configService,
        HomeViewModel homeViewModel,
        DirectorySelectionViewModel directorySelectionViewModel,
        SummaryReportViewModel summaryReportViewModel,
        HistoryViewModel historyViewModel,
        AboutViewModel aboutViewModel,
        SettingsViewModel settingsViewModel,
        DirectoryStatisticsViewModel directoryStatisticsViewModel,
        ShareViewModel shareViewModel,
        LibraryViewModel libraryViewModel,
        RecentSyncViewModel recentSyncViewModel,
        MobileReceiveViewModel mobileReceiveViewModel,
        MobileComingSoonViewModel mobileComingSoonViewModel,
        AgentDownloadViewModel agentDownloadViewModel,
        AgentInstalledViewModel agentInstalledViewModel,
        MessagesViewModel messagesViewModel,
        ImportViewModel importViewModel,
        LibraryScanStatusViewModel scanStatus,
        DeleteProgressViewModel deleteStatus,
        ImportVerificationCoordinator verificationCoordinator,
        SlideshowViewModel slideshow,
        IMessageService messageService,
        ILocalMessagesService localMessagesService)
    {
        _navigationService = navigationService;
        _velopackUpdateService = velopackUpdateService;
        _configService = configService;
        _homeViewModel = homeViewModel;
        _directorySelectionViewModel = directorySelectionViewModel;
        _summaryReportViewModel = summaryReportViewModel;
        _historyViewModel = historyViewModel;
        _aboutViewModel = aboutViewModel;
        _settingsViewModel = settingsViewModel;
        _directoryStatisticsViewModel = directoryStatisticsViewModel;
        _shareViewModel = shareViewModel;
        _libraryViewModel = libraryViewModel;
        _recentSyncViewModel = recentSyncViewModel;
        _mobileReceiveViewModel = mobileReceiveViewModel;
        _mobileComingSoonViewModel = mobileComingSoonViewModel;
        _agentDownloadViewModel = agentDownloadViewModel;
        _agentInstalledViewModel = agentInstalledViewModel;
        _messagesViewModel = messagesViewModel;
        ImportViewModel = importViewModel;
        ScanStatus = scanStatus;
        Verification = verificationCoordinator;
        DeleteStatus = deleteStatus;
        Slideshow = slideshow;
        _messageService = messageService;
        _localMessagesService = localMessagesService;
        // Started once, here. The same service later receives NotifyUpdateAvailable from the
        // update check.
        _localMessagesService.Start();

        // Changed is posted to the UI dispatcher, so the badge notifications run on the UI thread
        // whichever thread raised the event. Both properties read the service live, so nothing is
        // cached.
        _messageService.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(MessagesUnreadCount));
            OnPropertyChanged(nameof(HasUnreadMessages));
        });

        // Front door: restore the persisted preferences before the first page
        // paints — language (pages render resolved strings → full reload per
        // box migrated #12), theme (dynamic brushes → live repaint), last page.
        var settings = _configService.GetApplicationSettings();
        // An empty or whitespace UiLanguage marks a first run; any saved code is used without
        // checking it against SupportedLanguages.
        var savedLang = settings.UiLanguage;
        if (string.IsNullOrWhiteSpace(savedLang))
        {
            // First run: follow the OS language (WINDOWS #12) — a supported OS
            // language is used as is, anything else → en. An existing install
            // keeps whatever is saved.
            savedLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Example: a system UI culture of de-DE gives de; if no supported language has the
            // code de, the app starts in en.
            if (!LocalizationManager.SupportedLanguages.Any(l => l.Code == savedLang)) savedLang = "en";
        }
        // Set before the PropertyChanged handler below is attached, so this first assignment does
        // not pass through that handler.
        LocalizationManager.Instance.Language = savedLang;
        // Anything other than exactly light selects dark, including null, empty or an unexpected
        // value.
        _isDarkMode = settings.UiTheme != "light"; // default dark (ADR-032)
        // The variant is applied only when an Application exists; the dark-mode flag is set either
        // way.
        if (global::Avalonia.Application.Current != null)
            global::Avalonia.Application.Current.RequestedThemeVariant = _isDarkMode
                ? global::Avalonia.Styling.ThemeVariant.Dark
                : global::Avalonia.Styling.ThemeVariant.Light;
        // MapViewModel sends unknown or null keys to Home. Restoring Report also loads any pending
        // report params, and restoring Messages refreshes that page, so restoring the last page
        // can have side effects.
        CurrentViewModel = MapViewModel(settings.UiLastPage);
        // Retire the old combined Share & Co page: normalize a stale key once.
        if (settings.UiLastPage == "Referral")
            SavePreference(s => s.UiLastPage = "Share");

        // Re-render plain-text bindings ({Binding Tab...}, {Binding ThemeName})
        // when the language changes; Strings.* views already refresh themselves.
        LocalizationManager.Instance.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ThemeName));
            OnPropertyChanged(nameof(IsFrench)); // EN|FR toggle reflects the active side
            NotifyNavHistoryChanged(); // back/forward labels and tooltips name pages
        };

        _navigationService.NavigationRequested += OnNavigationRequested;
        _navigationService.ViewModelRequested += OnViewModelRequested;
        // HistoryChanged is always posted to the UI thread; NotifyNavHistoryChanged refreshes the
        // labels and the commands' CanExecute state. The history is then seeded from SeedPageKey,
        // which applies the same Referral and Home fallbacks as MapViewModel.
        _navigationService.HistoryChanged += (_, _) =>
            Dispatcher.UIThread.Post(NotifyNavHistoryChanged);

        // h8 §11: resume lands on the last page AND seeds the Back history —
        // Referral folds onto Share, unknown keys fall back to Home.
        _navigationService.SeedHistory(SeedPageKey(settings.UiLastPage));
        // Global drop overlay: reflect the shared drop-target's drag state, and
        // its Drop Here/Scanning label + progress bar.
        ImportViewModel.PropertyChanged += (_, e) =>
        {
            // Drag state and import status both feed the overlay, so a change to either one
            // re-evaluates visibility and the busy flag; changes to other ImportViewModel
            // properties are ignored here.
            if (e.PropertyName is nameof(ImportViewModel.IsDragging) or nameof(ImportViewModel.Status))
            {
                OnPropertyChanged(nameof(IsDropOverlayVisible));
                OnPropertyChanged(nameof(IsDropOverlayBusy));
            }
        };
        // The view name goes straight to the navigation service; the actual page switch happens
        // later, in OnNavigationRequested.
        NavigateToCommand = new RelayCommand<string>(viewName => _navigationService.NavigateTo(viewName));
        // CanExecute reads the service live, but the button re-queries it only after
        // NotifyNavHistoryChanged calls NotifyCanExecuteChanged.
        NavBackCommand = new RelayCommand(() => _navigationService.GoBack(), () => _navigationService.CanGoBack);
        NavForwardCommand = new RelayCommand(() => _navigationService.GoForward(), () => _navigationService.CanGoForward);
        // The returned task is discarded, so the command returns at once; errors stay inside the
        // method's own catch.
        CheckForUpdatesCommand = new RelayCommand(() => CheckForUpdatesOnStartupAsync());
        // Closing only hides the prompt; IsUpdateAvailable stays true.
        StartupUpdateCloseCommand = new RelayCommand(() => { IsStartupUpdateVisible = false; });
        StartupUpdateInstallCommand = new AsyncRelayCommand(InstallStartupUpdateAsync);
        ToggleThemeCommand = new RelayCommand(ToggleTheme);
        ToggleLangCommand = new RelayCommand(ToggleLang);
        // Both language buttons go through SetLanguage, with en or fr respectively.
        SetLangEnCommand = new RelayCommand(() => SetLang(false));
        SetLangFrCommand = new RelayCommand(() => SetLang(true));
        SetLanguageCommand = new RelayCommand<string>(code => SetLanguage(code));

        // Starts the check on the thread pool without waiting for it. The method delays on its own
        // and marshals its results back to the UI thread.
        _ = Task.Run(async () => await CheckForUpdatesOnStartupAsync());
    }

    /// <summary>Maps a persisted page key to the history seed: the Share &amp; Co
    /// landing folds onto its main page, unknown keys fall back to Home.</summary>
    private static string SeedPageKey(string uiLastPage)
    {
        // Example: Referral gives Share, Library gives Library, and null or any key not in
        // HistoryPageKeys gives Home.
        if (uiLastPage == "Referral") return "Share";
        return uiLastPage is not null && HistoryPageKeys.Contains(uiLastPage) ? uiLastPage : "Home";
    }

    /// <summary>The seed/history keys that are addressable pages — the only
    /// values that may be persisted as UiLastPage.</summary>
    private static readonly HashSet<string> HistoryPageKeys = new()
    {
        "Home", "Organize", "Import", "Library", "Report", "DirectoryStats",
        "MobileReceive", "Recent", "History", "Messages", "Share", "Settings", "About", "Agent"
    };

    /// <summary>The localized page name for a nav-history entry — the back/
    /// forward labels and tooltips (h8 §12), all live-language via Loc.</summary>
    public string NavPageLabel(string pageKey) => pageKey switch
    {
        "Home" => Loc.NavHome,
        "Organize" => Loc.NavOrganize,
        "Import" => Loc.NavImport,
        "Library" => Loc.NavLibrary,
        "Report" => Loc.NavReport,
        "DirectoryStats" => Loc.NavLibraries,
        "MobileReceive" => Loc.NavMobile,
        "Recent" => Loc.NavRecent,
        "History" => Loc.NavHistory,
        "Messages" => Loc.NavMessages,
        "Share" => Loc.NavShare,
        "Settings" => Loc.NavSettings,
        "About" => Loc.NavAbout,
        "Agent" => Loc.NavAgent,
        _ => Loc.NavHome
    };

    // Back/Forward bar (h8 §11, AVDSN #11): current-page indicator after the
    // arrows — the plain prev/next paging arrows are gone (they live only in
    // review contexts: import sheet, verify prompt, slideshow, photo viewer).
    public bool NavCanGoBack => _navigationService.CanGoBack;
    /// <summary>
    /// Both read the service on every get; bindings see a change only after NotifyNavHistoryChanged
    /// raises it.
    /// </summary>
    public bool NavCanGoForward => _navigationService.CanGoForward;

    /// <summary>Page you'd land on going Back; falls back to the plain Back
    /// label when there's nothing earlier to show.</summary>
    public string NavBackLabel =>
        _navigationService.BackEntry is { } e ? NavPageLabel(e.PageKey) : Loc.NavBack;

    /// <summary>
    /// Example: if the back entry's key is Library, the tooltip is NavBackToFormat filled with the
    /// localized Library label, followed by the Alt+← hint; with no back entry it is just the Back
    /// label.
    /// </summary>
    public string NavBackTooltip =>
        _navigationService.BackEntry is { } e
            ? string.Format(Loc.NavBackToFormat, NavPageLabel(e.PageKey)) + "  (Alt+←)"
            : Loc.NavBack;

    /// <summary>
    /// Same pattern as the back tooltip, using the forward entry and the Alt+→ hint.
    /// </summary>
    public string NavForwardTooltip =>
        _navigationService.ForwardEntry is { } e
            ? string.Format(Loc.NavForwardToFormat, NavPageLabel(e.PageKey)) + "  (Alt+→)"
            : Loc.NavForward;

    /// <summary>Photo Viewer open (Library preview overlay or the Recent
    /// additions viewer, through the Photos grid). Only the Photos grid
    /// hosts the viewer, so the toolbar host is its sole truth.</summary>
    public bool IsPhotoViewerOpen => SelectionToolbar switch
    {
        LibraryViewModel library => library.ViewerVisible,
        RecentSyncViewModel recent => recent.ViewerVisible,
        _ => false
    };

    /// <summary>Footer drop overlay (h7 §4.1, AVDSN #2): shown while a file is
    /// dragged, off the Import page or while an import runs, when no
    /// Photos-grid viewer is open and no slideshow is playing.</summary>
    public bool IsDropOverlayVisible =>
        ImportViewModel.IsDragging && (!IsImportActive || ImportViewModel.IsRunning) &&
        !IsPhotoViewerOpen && !Slideshow.IsActive;

    /// <summary>
    /// Assigned once in the constructor; IsDropOverlayVisible reads its IsActive on each
    /// evaluation.
    /// </summary>
    public SlideshowViewModel Slideshow { get; }

    /// <summary>Overlay content: busy (bar + Scanning) while a job runs,
    /// otherwise the Drop Here prompt (plan §4.3).</summary>
    public bool IsDropOverlayBusy => ImportViewModel.IsRunning;

    /// <summary>Navigation service exposed so the shared drop-target overlay
    /// can count dropped photos/videos per category without importing Core.</summary>
    public INavigationService Navigation => _navigationService;

    /// <summary>
    /// Runs on the UI thread because HistoryChanged posts it there. It announces every
    /// history-derived property, then refreshes both navigation commands' CanExecute state.
    /// </summary>
    private void NotifyNavHistoryChanged()
    {
        OnPropertyChanged(nameof(NavCanGoBack));
        OnPropertyChanged(nameof(NavCanGoForward));
        OnPropertyChanged(nameof(NavBackLabel));
        OnPropertyChanged(nameof(NavBackTooltip));
        OnPropertyChanged(nameof(NavForwardTooltip));
        ((RelayCommand)NavBackCommand).NotifyCanExecuteChanged();
        ((RelayCommand)NavForwardCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each flag is evaluated against the current page on read; NotifyActiveChanged re-announces
    /// all of them after every page switch.
    /// </summary>
    public bool IsHomeActive => CurrentViewModel is HomeViewModel;
    public bool IsOrganizeActive => CurrentViewModel is DirectorySelectionViewModel;
    public bool IsImportActive => CurrentViewModel is ImportViewModel;
    public bool IsLibraryActive => CurrentViewModel is LibraryViewModel;
    public bool IsReportActive => CurrentViewModel is SummaryReportViewModel;
    public bool IsHistoryActive => CurrentViewModel is HistoryViewModel;
    public bool IsDirectoryStatsActive => CurrentViewModel is DirectoryStatisticsViewModel;
    /// <summary>
    /// Either mobile page counts as the Mobile tab, because GetMobileViewModel chooses between the
    /// two from a setting.
    /// </summary>
    public bool IsMobileActive => CurrentViewModel is MobileReceiveViewModel or MobileComingSoonViewModel;
    public bool IsRecentActive => CurrentViewModel is RecentSyncViewModel;
    /// <summary>
    /// Likewise, either agent page marks the Agent tab active.
    /// </summary>
    public bool IsAgentActive => CurrentViewModel is AgentDownloadViewModel or AgentInstalledViewModel;
    public bool IsShareActive => CurrentViewModel is ShareViewModel;
    public bool IsSettingsActive => CurrentViewModel is SettingsViewModel;
    public bool IsAboutActive => CurrentViewModel is AboutViewModel;
    public bool IsMessagesActive => CurrentViewModel is MessagesViewModel;

    /// <summary>
    /// Read live from the message service and refreshed by the Changed handler in the constructor.
    /// </summary>
    public int MessagesUnreadCount => _messageService.UnreadCount;

    /// <summary>
    /// True for any count above zero.
    /// </summary>
    public bool HasUnreadMessages => MessagesUnreadCount > 0;

    /// <summary>
    /// Not a pure lookup. Report, Messages, MobileReceive and Agent call helpers that load report
    /// params, refresh messages or read settings. Referral maps to Share, and any other key,
    /// including null, maps to Home.
    /// </summary>
    private BaseViewModel MapViewModel(string viewName) => viewName switch
    {
        "Home" => _homeViewModel,
        "Organize" => _directorySelectionViewModel,
        "Import" => ImportViewModel,
        "Library" => _libraryViewModel,
        "Report" => GetReportViewModel(),
        "History" => _historyViewModel,
        "DirectoryStats" => _directoryStatisticsViewModel,
        "About" => _aboutViewModel,
        "Settings" => _settingsViewModel,
        "Share" or "Referral" => _shareViewModel,
        "Messages" => GetMessagesViewModel(),
        "Recent" => _recentSyncViewModel,
        "MobileReceive" => GetMobileViewModel(),
        "Agent" => GetAgentViewModel(),
        _ => _homeViewModel
    };

    private void OnNavigationRequested(string viewName)
    {
        // The target is resolved right away, so the helper side effects run at request time. The
        // requested viewName is saved as is, even when it fell back to Home here; on the next
        // launch SeedPageKey and MapViewModel fall back the same way.
        var target = MapViewModel(viewName);
        // Remember where we are — the next launch resumes here.
        SavePreference(s => s.UiLastPage = viewName);
        // Defer so the nav raise isn't nested inside the binding write (FR-008 pattern).
        Dispatcher.UIThread.Post(() =>
        {
            // NotifyActiveChanged follows the assignment, so the tab flags read the new page.
            CurrentViewModel = target;
            NotifyActiveChanged();
        });
    }

    /// <summary>Persists one AppSettings preference: read-modify-write of the
    /// current document (unknown keys and other fields survive untouched).</summary>
    private void SavePreference(Action<AppSettings> apply)
    {
        // Each call loads the current document instead of reusing the constructor's copy, so one
        // preference write does not undo another. An exception from load, apply or save is
        // swallowed.
        try
        {
            var settings = _configService.GetApplicationSettings();
            apply(settings);
            _configService.SaveApplicationSettings(settings);
        }
        catch
        {
            // Preference memory is best-effort — never break navigation.
        }
    }

    private BaseViewModel GetReportViewModel()
    {
        // When there are no report params, the report page keeps whatever it last loaded.
        var historyParams = _navigationService.GetReportParams();
        if (historyParams != null)
            _summaryReportViewModel.LoadHistory(historyParams);

        return _summaryReportViewModel;
    }

    /// <summary>Opens Messages, refreshing for anything that arrived while away.</summary>
    private BaseViewModel GetMessagesViewModel()
    {
        // Runs every time Messages is resolved, including from the startup restore and from
        // ViewModelRequested.
        _messagesViewModel.OnNavigatedTo();
        return _messagesViewModel;
    }

    private BaseViewModel GetMobileViewModel()
    {
        // Settings are read on each visit, so changing ActivateMobileSyncFeature takes effect the
        // next time the page opens; null settings select the coming-soon page.
        var settings = _configService.GetApplicationSettings();
        return settings is not null && settings.ActivateMobileSyncFeature
            ? _mobileReceiveViewModel
            : _mobileComingSoonViewModel;
    }

    private BaseViewModel GetAgentViewModel()
    {
        // Null settings or a false ActivateAgentFeature select the download page.
        var settings = _configService.GetApplicationSettings();
        return settings is not null && settings.ActivateAgentFeature
            ? _agentInstalledViewModel
            : _agentDownloadViewModel;
    }

    private void OnViewModelRequested(object viewModelType, Action<object> initAction)
    {
        // Matches the argument's ToString() text against bare class names, and names not listed
        // fall back to Home. Unlike OnNavigationRequested, this path does not save UiLastPage.
        var viewModel = viewModelType.ToString() switch
        {
            "HomeViewModel" => _homeViewModel,
            "DirectorySelectionViewModel" => _directorySelectionViewModel,
            "ImportViewModel" => ImportViewModel,
            "SummaryReportViewModel" => _summaryReportViewModel,
            "LibraryViewModel" => _libraryViewModel,
            "HistoryViewModel" => _historyViewModel,
            "DirectoryStatisticsViewModel" => _directoryStatisticsViewModel,
            "AboutViewModel" => _aboutViewModel,
            "ShareViewModel" => _shareViewModel,
            "ReferralViewModel" => _shareViewModel,
            "MessagesViewModel" => GetMessagesViewModel(),
            _ => _homeViewModel
        };

        // Defer so the nav raise / CanExecute notification isn't nested inside
        // the binding write (FR-008 re-entrancy pattern).
        Dispatcher.UIThread.Post(() =>
        {
            CurrentViewModel = viewModel;
            // initAction runs after the page becomes current and before the tab flags are
            // announced; a null action is skipped.
            initAction?.Invoke(viewModel);
            NotifyActiveChanged();
        });
    }

    private void NotifyActiveChanged()
    {
        OnPropertyChanged(nameof(IsHomeActive));
        OnPropertyChanged(nameof(IsOrganizeActive));
        OnPropertyChanged(nameof(IsImportActive));
        // Included because IsDropOverlayVisible depends on IsImportActive.
        OnPropertyChanged(nameof(IsDropOverlayVisible));
        OnPropertyChanged(nameof(IsLibraryActive));
        OnPropertyChanged(nameof(IsReportActive));
        OnPropertyChanged(nameof(IsHistoryActive));
        OnPropertyChanged(nameof(IsDirectoryStatsActive));
        OnPropertyChanged(nameof(IsMobileActive));
        OnPropertyChanged(nameof(IsRecentActive));
        OnPropertyChanged(nameof(IsAgentActive));
        OnPropertyChanged(nameof(IsShareActive));
        OnPropertyChanged(nameof(IsSettingsActive));
        OnPropertyChanged(nameof(IsAboutActive));
        OnPropertyChanged(nameof(IsMessagesActive));
    }

    private void ToggleTheme()
    {
        // The IsDarkMode setter already re-announces ThemeName; this method applies the variant to
        // the app and saves the choice as dark or light.
        IsDarkMode = !IsDarkMode;
        if (global::Avalonia.Application.Current != null)
            global::Avalonia.Application.Current.RequestedThemeVariant = IsDarkMode
                ? global::Avalonia.Styling.ThemeVariant.Dark
                : global::Avalonia.Styling.ThemeVariant.Light;
        SavePreference(s => s.UiTheme = IsDarkMode ? "dark" : "light");
    }

    /// <summary>
    /// Switches only between fr and en; from any other language IsFrench is false, so the toggle
    /// moves to fr.
    /// </summary>
    private void ToggleLang() => SetLang(!LocalizationManager.Instance.IsFrench);

    // Explicit language choice (EN|FR toggle).
    private void SetLang(bool french) => SetLanguage(french ? "fr" : "en");

    /// <summary>Sets any supported language and remembers it for the next launch.</summary>
    private void SetLanguage(string code)
    {
        LocalizationManager.Instance.Language = code;
        // Raised here directly, in addition to the language PropertyChanged handler that also
        // raises it.
        OnPropertyChanged(nameof(IsFrench));
        // The value is read back from LocalizationManager after the assignment, so the code it
        // actually keeps is what gets saved.
        SavePreference(s => s.UiLanguage = LocalizationManager.Instance.Language);
    }

    private async Task CheckForUpdatesOnStartupAsync()
    {
        try
        {
            // Waits 2000 ms before checking. An exception from the delay, the check or the UI
            // dispatch is swallowed and leaves every flag unchanged.
            await Task.Delay(2000);
            var check = await _velopackUpdateService.CheckForUpdateAsync();

            // All property writes go through InvokeAsync because, when started from the
            // constructor, this method runs on the thread pool.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (check.IsUpdateAvailable)
                {
                    IsUpdateAvailable = true;
                    // The message embeds AvailableVersion as plain text; the title and message are
                    // fixed English, not looked up through Loc.
                    _localMessagesService.NotifyUpdateAvailable(check.AvailableVersion);
                    StartupUpdateTitle = "Update Available";
                    StartupUpdateMessage = "A new version (" + check.AvailableVersion +
                        ") is available. Would you like to update now?";
                    IsStartupUpdateVisible = true;
                }
                else
                {
                    IsUpdateAvailable = false;
                }
            });
        }
        catch
        {
            // silent
        }
    }

    private async Task InstallStartupUpdateAsync()
    {
        // The prompt is hidden first, and a new progress view model replaces any earlier one.
        IsStartupUpdateVisible = false;

        _updateProgressViewModel = new UpdateProgressViewModel(_velopackUpdateService);
        // Posted to the UI thread. The app shuts down only when UpdateSucceeded is true and it
        // runs under a classic desktop lifetime; otherwise the progress panel just closes.
        _updateProgressViewModel.RequestClose += (_, e) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                IsUpdateProgressVisible = false;
                _updateProgressViewModel = null;
                OnPropertyChanged(nameof(UpdateProgressViewModel));

                if (e.UpdateSucceeded && global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                    lifetime.Shutdown();
            });
        };

        // The new instance is announced before the panel becomes visible, so the panel binds to it
        // rather than to null.
        OnPropertyChanged(nameof(UpdateProgressViewModel));
        IsUpdateProgressVisible = true;
        // Runs on the thread pool and is awaited, so the AsyncRelayCommand stays busy until
        // StartUpdateAsync completes.
        await Task.Run(async () => await _updateProgressViewModel.StartUpdateAsync());
    }
}
