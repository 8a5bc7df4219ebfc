/*
 * Builds the dependency-injection container once the framework finishes initializing, stores it in
 * a static provider that every other method reads, and attaches the main window with its view
 * model. Application data is migrated synchronously before the window exists. The rest of startup
 * waits for the window's Opened event: a language picker, then the terms-of-service check, and
 * only after acceptance a set of independent fire-and-forget background tasks. Declining the
 * terms, or any failure during that check, shuts the application down. Exit handlers stop the
 * thumbnail queue and a running mobile receive listener.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PhotoCleaner.Avalonia.Extensions;
using PhotoCleaner.Avalonia.Interfaces;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Desktop.DependencyInjection;
using PhotoCleaner.Desktop.Services;
using PhotoCleaner.Shared.Configuration;
using PhotoCleaner.Shared.DependencyInjection;
using PhotoOrganizer.Core.Extensions;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Logging;
using PhotoOrganizer.Core.Options;
using PhotoOrganizer.Core.Pcdt;
using PhotoOrganizer.Core.Services;

namespace PhotoCleaner.Avalonia;

/// <summary>
/// Application principal de PhotoCleaner avec Avalonia.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Fournisseur de services global.
    /// </summary>
    public static IServiceProvider? ServiceProvider { get; private set; }

    /// <summary>
    /// Loads the markup paired with this class, which declares the three converters as
    /// application-wide resources that views reference by key.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Runs before the container is built, so it cannot depend on any registered service.
        MacDockIcon.SetApplicationIcon();

        var services = new ServiceCollection();
        ConfigureServices(services);
        // ServiceProvider is assigned only here, and the startup gate, background tasks and exit
        // handlers all dereference it, so none of them may run before this point.
        ServiceProvider = services.BuildServiceProvider();

        // Migrate application data before any history load runs.
        var migration = ServiceProvider.GetRequiredService<IApplicationDataMigrationService>();
        // Runs synchronously on the UI thread, so the window is not created until it returns; an
        // exception here propagates out of this method.
        migration.MigrateIfNeeded();

        // Only the classic desktop lifetime gets a window, exit handlers and the startup gate;
        // under any other lifetime the container is still built and migration still runs, but no
        // background task is started.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // MainViewModel is a singleton, so this builds the one instance every later resolve
            // returns, together with its dependencies, before the language and terms gates have
            // run.
            var mainWindow = new MainWindow
            {
                DataContext = ServiceProvider.GetRequiredService<MainViewModel>()
            };

            desktop.MainWindow = mainWindow;

            // Sequence the first-launch flow once the main window is Opened:
            // language picker → terms of service → background tasks.
            mainWindow.Opened += async (_, _) => await RunStartupGateAsync(desktop);

            // Arrêter proprement les services de fond quand l'application se ferme
            desktop.Exit += (_, _) =>
            {
                // GetService and the null-conditionals keep this handler from throwing when the
                // provider or queue is absent; Stop is also reached when Resume never ran because
                // the terms were declined.
                ServiceProvider?.GetService<IThumbnailQueue>()?.Stop();
            };

            // Stop the mobile receive listener too when it is running.
            desktop.Exit += (_, _) =>
            {
                var mobileReceive = ServiceProvider?.GetService<IMobileReceiveService>();
                // Stop is called only on an active listener; comparing with true also covers a
                // null service.
                if (mobileReceive?.IsRunning == true)
                    mobileReceive.Stop();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Language gate runs first so the terms of service are read in the user's
    /// language. Background tasks all wait until the user has acknowledged the terms.
    /// </summary>
    private static async Task RunStartupGateAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // This step sits outside any try/catch, unlike the terms step, so a failure here skips the
        // terms check and every background task.
        await ServiceProvider!.GetRequiredService<IStartupLanguageService>().EnsureLanguageSelectedAsync();
        await EnsureTermsOfServiceAcceptedAsync(desktop);
    }

    /// <summary>
    /// Shows the terms dialog only when IsAcceptanceRequired says the current version needs it;
    /// only an explicit acceptance records that version and starts background work.
    /// </summary>
    private static async Task EnsureTermsOfServiceAcceptedAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            var termsOfServiceService = ServiceProvider!.GetRequiredService<ITermsOfServiceService>();
            var currentTermsVersion = await termsOfServiceService.GetCurrentTermsVersionAsync();

            // When no acceptance is required for this version, no dialog is shown and the
            // background tasks start directly.
            if (!termsOfServiceService.IsAcceptanceRequired(currentTermsVersion))
            {
                StartBackgroundTasks();
                return;
            }

            var dialogService = ServiceProvider!.GetRequiredService<IDialogService>();
            var acceptanceResult = await dialogService.ShowTermsOfServiceAsync(
                termsOfServiceService.TermsUrl,
                currentTermsVersion);

            if (!acceptanceResult)
            {
                // A declined dialog ends the application without recording acceptance or starting
                // any background task.
                desktop.Shutdown();
                return;
            }

            // Acceptance is recorded before the background tasks start, so they only run once this
            // version has been stored.
            termsOfServiceService.AcceptTerms(currentTermsVersion);
            StartBackgroundTasks();
        }
        catch (Exception)
        {
            // Any failure while fetching the version, showing the dialog or recording acceptance
            // also shuts down, so background tasks never start without a completed terms check.
            desktop.Shutdown();
        }
    }

    /// <summary>
    /// Each task is queued separately on the thread pool and discarded, so they run concurrently,
    /// in no guaranteed order, and none is awaited. Each catches every exception, so one failing
    /// task neither stops the others nor reaches the caller.
    /// </summary>
    private static void StartBackgroundTasks()
    {
        // Reprise de la file des miniatures
        _ = Task.Run(() =>
        {
            try
            {
                ServiceProvider!.GetRequiredService<IThumbnailQueue>().Resume();
            }
            catch
            {
                // Non-critique.
            }
        });

        // Initialisation de la détection de fraudes
        _ = Task.Run(() =>
        {
            try
            {
                var fraudDetectionService = ServiceProvider!.GetRequiredService<IFraudDetectionService>();
                fraudDetectionService.InitializeFraudDetection();
            }
            catch
            {
                // Non-critique.
            }
        });

        // Migration des statistiques des historiques existants
        _ = Task.Run(() =>
        {
            try
            {
                // Resolved by its concrete type, matching its registration, which has no
                // interface.
                ServiceProvider!.GetRequiredService<StatisticsMigrationService>().MigrateExistingHistories();
            }
            catch
            {
                // Non-critique.
            }
        });

        // Préchargement en arrière-plan des écrans lourds et du listing de
        // l'historique.
        _ = Task.Run(async () =>
        {
            try
            {
                // These three are transient, so each resolve constructs a new instance and its
                // dependencies; singletons created along the way stay cached in the container for
                // the screens that need them later.
                _ = ServiceProvider!.GetRequiredService<DirectorySelectionViewModel>();
                _ = ServiceProvider!.GetRequiredService<HistoryViewModel>();
                _ = ServiceProvider!.GetRequiredService<SummaryReportViewModel>();
                // Goes through the Lazy-backed IHistoryService, which hands back the same
                // HistoryService singleton every other consumer receives.
                await ServiceProvider!.GetRequiredService<IHistoryService>().LoadAllHistoriesAsync();
            }
            catch
            {
                // Non-critique.
            }
        });

        // Startup service
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs in parallel with the update check and the history load; none of them waits
                // for another.
                await ServiceProvider!.GetRequiredService<IStartupService>().RunAsync();
            }
            catch
            {
                // Non-critique: ne doit pas impacter le démarrage de l'application.
            }
        });

        _ = Task.Run(async () =>
        {
            try
            {
                await ServiceProvider!.GetRequiredService<IVelopackUpdateService>().CheckAndPrepareUpdateAsync();
            }
            catch
            {
                // Fire-and-forget : ne doit jamais casser une utilisation
            }
        });
    }

    /// <summary>
    /// Registration order does not set creation order: factories and Lazy wrappers run on first
    /// resolve, so a registration may refer to a service registered further down, as
    /// IHistoryService does with HistoryService.
    /// </summary>
    internal static void ConfigureServices(IServiceCollection services)
    {
        // Configuration
        var configuration = new ConfigurationBuilder()
            .AddEnvironmentVariables()
            .Build();

        // Only environment variables feed this configuration; endpoint values come from the
        // embedded configuration below.
        services.AddSingleton<IConfiguration>(configuration);

        // Logging
        services.AddLogging(cfg =>
        {
            // Errors only by default; when the diagnostic logger is enabled the level drops to
            // Debug, while categories whose names start with Microsoft stay at Warning.
            cfg.SetMinimumLevel(LogLevel.Error);

            // Diagnostic file logger, only when enabled by the environment.
            var isEnabled = FileLoggerProvider.IsEnabledByEnvironment;
            if (isEnabled)
            {
                cfg.SetMinimumLevel(LogLevel.Debug);
                cfg.AddFilter("Microsoft", LogLevel.Warning);
            }

            if (isEnabled)
            {
                // Log files go to the logs subfolder of the application data path, with desktop
                // passed as the provider's label.
                var logDirectory = new ApplicationDataPathProvider().GetApplicationDataSubPath("logs");
                cfg.AddProvider(new FileLoggerProvider(logDirectory, "desktop"));
            }
        });


        // Core services
        services.AddPhotoOrganizerCore(options =>
        {
            options.UseParallelProcessing = true;
            options.TempFileLocation = Path.Combine(Path.GetTempPath(), "Selletix");
        });

        // Embedded configuration reader, created lazily.
        services.AddSingleton<Lazy<EmbeddedConfigurationService>>(sp =>
            new Lazy<EmbeddedConfigurationService>(() =>
                new EmbeddedConfigurationService(
                    sp.GetRequiredService<ILogger<EmbeddedConfigurationService>>(),
                    sp.GetRequiredService<IManifestResourceCacheService>())));
        // Both registrations are singletons and this one returns the Lazy's Value, so every
        // consumer shares one EmbeddedConfigurationService, created on the first resolve of
        // either.
        services.AddSingleton<EmbeddedConfigurationService>(sp =>
            sp.GetRequiredService<Lazy<EmbeddedConfigurationService>>().Value);

        // Resolves {GET_DOMAIN} and {SUBDOMAIN:xxx} placeholders.
        services.AddSingleton<IUrlResolver>(sp =>
        {
            var embedded = sp.GetRequiredService<EmbeddedConfigurationService>();
            // DomainName falls back to a built-in host when the embedded value is missing, and
            // every entry of the Subdomains section is copied under a prefixed key: an entry named
            // api becomes Subdomains:api.
            var memoryValues = new Dictionary<string, string?>
            {
                ["DomainName"] = embedded.GetValue("DomainName") ?? "selletix.example",
            };
            foreach (var subdomain in embedded.GetSectionAsDictionary("Subdomains"))
            {
                memoryValues[$"Subdomains:{subdomain.Key}"] = subdomain.Value;
            }

            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(memoryValues)
                .Build();
            // The resolver sees only this in-memory configuration, not the environment-variable
            // configuration registered above.
            return new UrlResolver(config, sp.GetRequiredService<ILogger<UrlResolver>>());
        });

        // ApiEndpointsOptions, resolved with {GET_DOMAIN} / {SUBDOMAIN:xxx} placeholders.
        services.AddOptions<ApiEndpointsOptions>();
        // The delegate runs when ApiEndpointsOptions is first read through IOptions, not at
        // registration, so the embedded service and resolver are created then. Entries missing
        // from the ApiEndpoints section get a fixed fallback or an empty string; among the
        // fallbacks only UpdateCheck carries a placeholder, {GET_DOMAIN}, left to the resolver.
        services.AddSingleton<IConfigureOptions<ApiEndpointsOptions>>(sp =>
            new ConfigureOptions<ApiEndpointsOptions>(options =>
            {
                var embedded = sp.GetRequiredService<EmbeddedConfigurationService>();
                var resolver = sp.GetRequiredService<IUrlResolver>();
                var section = embedded.GetSectionAsDictionary("ApiEndpoints");
                options.EngagementApi = ResolvedUrl.FromTemplate(section.GetValueOrDefault("EngagementApi") ?? string.Empty, resolver);
                options.ReferralRegistration = ResolvedUrl.FromTemplate(section.GetValueOrDefault("ReferralRegistration") ?? string.Empty, resolver);
                options.UpdateCheck = ResolvedUrl.FromTemplate(section.GetValueOrDefault("UpdateCheck") ?? "https://{GET_DOMAIN}/version.json", resolver);
                options.ReferralLandingPage = ResolvedUrl.FromTemplate(section.GetValueOrDefault("ReferralLandingPage") ?? "https://www.selletix.example/index.html", resolver);
                options.ReferralTracking = ResolvedUrl.FromTemplate(section.GetValueOrDefault("ReferralTracking") ?? string.Empty, resolver);
                options.SupportContact = ResolvedUrl.FromTemplate(section.GetValueOrDefault("SupportContact") ?? "https://www.selletix.example/contact.html", resolver);
                options.ThankYouPage = ResolvedUrl.FromTemplate(section.GetValueOrDefault("ThankYouPage") ?? "https://www.selletix.example/merci.html", resolver);
                options.NotifySignup = ResolvedUrl.FromTemplate(section.GetValueOrDefault("NotifySignup") ?? string.Empty, resolver);
                options.Messages = ResolvedUrl.FromTemplate(section.GetValueOrDefault("Messages") ?? string.Empty, resolver);
                options.AgentDownload = ResolvedUrl.FromTemplate(section.GetValueOrDefault("AgentDownload") ?? string.Empty, resolver);
                options.AgentFeed = ResolvedUrl.FromTemplate(section.GetValueOrDefault("AgentFeed") ?? string.Empty, resolver);
                options.TermsOfService = ResolvedUrl.FromTemplate(section.GetValueOrDefault("TermsOfService") ?? "https://www.selletix.example/terms.html", resolver);
                options.LegalVersions = ResolvedUrl.FromTemplate(section.GetValueOrDefault("LegalVersions") ?? "https://www.selletix.example/legal/version.json", resolver);
                options.LicenseActivate = ResolvedUrl.FromTemplate(section.GetValueOrDefault("LicenseActivate") ?? string.Empty, resolver);
                options.Offers = ResolvedUrl.FromTemplate(section.GetValueOrDefault("Offers") ?? string.Empty, resolver);
                options.PurchasePage = ResolvedUrl.FromTemplate(section.GetValueOrDefault("PurchasePage") ?? "https://www.selletix.example/products/buy.html", resolver);
            }));

        // Shared services
        services.AddPhotoCleanerSharedServices();

        // Authentication
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<IAppVersionService, AppVersionService>();
        services.AddSingleton<IStatisticsBackupService, StatisticsBackupService>();

        // Engagement API service, constructed lazily through Lazy<T>.
        services.AddSingleton<Lazy<IEngagementApiService>>(sp =>
            new Lazy<IEngagementApiService>(() =>
                new EngagementApiService(
                    sp.GetRequiredService<ILogger<EngagementApiService>>(),
                    sp.GetRequiredService<IAuthenticationService>(),
                    sp.GetRequiredService<PhotoCleaner.Shared.Security.IAppAttestationService>(),
                    sp.GetRequiredService<IAppVersionService>(),
                    sp.GetRequiredService<IStatisticsService>(),
                    sp.GetRequiredService<IUserDataService>(),
                    sp.GetRequiredService<IStatisticsBackupService>(),
                    sp.GetRequiredService<IFraudDetectionService>(),
                    sp.GetRequiredService<IOptions<ApiEndpointsOptions>>(),
                    sp.GetService<IFeatureGateService>(),
                    sp.GetService<IEntitlementService>(),
                    sp.GetService<IMachineIdentityService>(),
                    sp.GetService<IPairedDeviceCounter>())));
        // Same pattern as the embedded configuration: the constructor runs once, on the first
        // resolve of IEngagementApiService. The four GetService arguments may be null when those
        // services are not registered, whereas a missing GetRequiredService dependency throws at
        // that moment.
        services.AddSingleton<IEngagementApiService>(sp => sp.GetRequiredService<Lazy<IEngagementApiService>>().Value);

        // Services Avalonia
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IRecycleBinService, RecycleBinService>();
        services.AddSingleton<LibraryScanStatusViewModel>();
        // Cached import-verify results shared across view models.
        services.AddSingleton<ImportVerificationCoordinator>();
        services.AddSingleton<DeleteProgressViewModel>();
        services.AddSingleton<SlideshowViewModel>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IStartupLanguageService, StartupLanguageService>();
        services.AddSingleton<IDirectoryConfigService, DirectoryConfigService>();
        services.AddSingleton<IStatisticsService, StatisticsService>();
        // IHistoryService facade over the same HistoryService singleton,
        // through a Lazy<T> wrapper.
        services.AddSingleton<Lazy<IHistoryService>>(sp =>
            new Lazy<IHistoryService>(() => sp.GetRequiredService<HistoryService>()));
        // Lazy<IHistoryService> and IHistoryService both return the HistoryService singleton
        // registered next, so asking for the interface or for the concrete class yields the same
        // instance and state.
        services.AddSingleton<IHistoryService>(sp => sp.GetRequiredService<Lazy<IHistoryService>>().Value);
        services.AddSingleton<HistoryService>();
        services.AddSingleton<StatisticsMigrationService>();
        services.AddSingleton<Lazy<IUpdateService>>(sp =>
            new Lazy<IUpdateService>(() => sp.GetRequiredService<PhotoOrganizer.Core.Services.UpdateService>()));
        // The same facade arrangement over the concrete UpdateService, fully qualified to name the
        // Core type.
        services.AddSingleton<IUpdateService>(sp => sp.GetRequiredService<Lazy<IUpdateService>>().Value);
        services.AddSingleton<PhotoOrganizer.Core.Services.UpdateService>();
        services.AddSingleton<IProtocolRegistrationService, ProtocolRegistrationService>();
        services.AddSingleton<IStartupService, StartupService>();
        services.AddSingleton<IThankYouPageService, ThankYouPageService>();
        // Registers IHttpClientFactory so services can obtain HTTP clients.
        services.AddHttpClient();
        services.AddSingleton<INotifySignupService, NotifySignupService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IAgentInstallInfoService, AgentInstallInfoService>();

        // Registrations made inside these extension methods come after the ones above; when a
        // service type is registered more than once, a single resolve returns the last
        // registration.
        services.AddAvaloniaAppServices();
        
        // PCDT file I/O
        services.AddSingleton<IPcdtFileService, PcdtFileService>();

        // Desktop-specific services
        services.AddDesktopCommonServices();
        services.AddSingleton<MobileReceiveViewModel>();
        services.AddSingleton<MobileComingSoonViewModel>();
        services.AddSingleton<AgentDownloadViewModel>();
        services.AddSingleton<AgentInstalledViewModel>();

        // ViewModels
        services.AddTransient<HomeViewModel>();
        // Transient screens give a new instance on every resolve, while MessagesViewModel and
        // ImportViewModel below are singletons that keep their state for the life of the provider.
        services.AddTransient<DirectorySelectionViewModel>();
        services.AddTransient<SummaryReportViewModel>();
        services.AddTransient<HistoryViewModel>();
        services.AddTransient<DirectoryStatisticsViewModel>();
        services.AddTransient<AboutViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ShareViewModel>();
        services.AddSingleton<MessagesViewModel>();
        services.AddSingleton<ImportViewModel>();
        services.AddTransient<LibraryViewModel>();
        services.AddTransient<RecentSyncViewModel>();

        // A singleton, so the main window's DataContext and any other consumer share one instance.
        services.AddSingleton<MainViewModel>();
    }
}
