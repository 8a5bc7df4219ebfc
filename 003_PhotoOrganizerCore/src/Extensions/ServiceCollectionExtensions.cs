/*
 * Registers the Core services as singletons: data paths and PCDT files, media reading and
 * organizing, the organize/import/verify pipelines, libraries and their index, history,
 * statistics, messages, the thumbnail queue, and the licence, engagement and terms services. The
 * program may register some of these again afterwards; the last registration wins.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Pcdt;
using PhotoOrganizer.Core.Services;

namespace PhotoOrganizer.Core.Extensions;

/// <summary>
/// Settings given to <see cref="ServiceCollectionExtensions.AddPhotoOrganizerCore"/>.
/// </summary>
public class PhotoOrganizerCoreOptions
{
    /// <summary>Initial value of <see cref="ICleanProcessor.UseParallelProcessing"/>.</summary>
    public bool UseParallelProcessing { get; set; } = true;

    /// <summary>Folder for the program's temporary files.</summary>
    public string? TempFileLocation { get; set; }
}

/// <summary>
/// Registration order only matters for duplicate service types, where the later registration is the
/// one resolved; dependencies between these services are resolved when first requested, not when
/// registered.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// A null configure leaves the defaults: parallel processing on and no temp folder. The same
    /// collection is returned so calls can be chained.
    /// </summary>
    public static IServiceCollection AddPhotoOrganizerCore(this IServiceCollection services, Action<PhotoOrganizerCoreOptions>? configure = null)
    {
        var options = new PhotoOrganizerCoreOptions();
        // The callback runs once, here, so later changes to the options object are not applied to
        // what is registered.
        configure?.Invoke(options);
        // Registered as an IOptions<PhotoOrganizerCoreOptions> instance, so consumers get the
        // values captured at this point.
        services.AddSingleton(Microsoft.Extensions.Options.Options.Create(options));
        services.AddLogging();
        services.AddOptions();
        // This supplies the IHttpClientFactory that the transient HttpClient registration below
        // resolves; without it, resolving an HttpClient throws.
        services.AddHttpClient();
        // TermsOfServiceService and UpdateService take a plain HttpClient.
        services.AddTransient(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient());

        services.AddSingleton<IApplicationDataPathProvider, ApplicationDataPathProvider>();
        services.AddSingleton<IApplicationDataMigrationService, ApplicationDataMigrationService>();
        services.AddSingleton<IRootPcdtFileService, RootPcdtFileService>();
        services.AddSingleton<IPcdtFileService, PcdtFileService>();
        services.AddSingleton<IFileSystemService, FileSystemService>();
        services.AddSingleton<IFileWatcherService, FileWatcherService>();
        services.AddSingleton<IManifestResourceCacheService, ManifestResourceCacheService>();
        services.AddSingleton<IMachineIdentityService, MachineIdentityService>();
        services.AddSingleton<IAppVersionService, AppVersionService>();

        services.AddSingleton<IMediaProcessor, MetadataExtractorMediaProcessor>();
        // GetService rather than GetRequiredService, so a missing logger is passed as null instead
        // of failing resolution.
        services.AddSingleton<IMediaThumbnailGenerator>(sp => new MediaThumbnailGenerator(sp.GetService<ILogger<MediaThumbnailGenerator>>()));
        // The queue's folder is computed once, when the singleton is first resolved, by joining
        // FolderName onto the current application data folder from the path provider.
        services.AddSingleton<IThumbnailQueue>(sp => new ThumbnailQueueService(
            sp.GetRequiredService<IMediaThumbnailGenerator>(),
            sp.GetRequiredService<IApplicationDataPathProvider>().GetApplicationDataSubPath(ThumbnailQueueService.FolderName),
            sp.GetRequiredService<IRootPcdtFileService>(),
            logger: sp.GetService<ILogger<ThumbnailQueueService>>()));
        // The organizer gets the same singleton queue as every other consumer of IThumbnailQueue,
        // so thumbnails it queues join the shared backlog.
        services.AddSingleton<IDirectoryOrganizer>(sp => new DateBasedDirectoryOrganizer(sp.GetRequiredService<IThumbnailQueue>()));
        services.AddSingleton<IMarkdownGenerator, MarkdownGenerator>();
        services.AddSingleton<IMediaImportService, MediaImportService>();

        services.AddSingleton<IDirectoryConfigService, DirectoryConfigService>();
        services.AddSingleton<IUserDataService, UserDataService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<IEntitlementService, EntitlementService>();
        services.AddSingleton<IFeatureGateService, FeatureGateService>();
        services.AddSingleton<IStatisticsService, StatisticsService>();
        services.AddSingleton<IStatisticsBackupService, StatisticsBackupService>();
        services.AddSingleton<IFraudDetectionService, FraudDetectionService>();
        services.AddSingleton<IDirectoryStatisticsService, DirectoryStatisticsService>();
        services.AddSingleton<ILocalHistoryMigrationService, LocalHistoryMigrationService>();
        // HistoryService is registered as itself and IHistoryService forwards to it, so both
        // lookups return one shared instance. Two separate type registrations would create two
        // histories.
        services.AddSingleton<HistoryService>();
        services.AddSingleton<IHistoryService>(sp => sp.GetRequiredService<HistoryService>());
        services.AddSingleton<IRecentSyncService, RecentSyncService>();
        services.AddSingleton<IMessageService, MessageService>();

        services.AddSingleton<ILibraryService, LibraryService>();
        services.AddSingleton<ILibraryContentService, LibraryContentService>();
        services.AddSingleton<ILibraryStatisticsService, LibraryStatisticsService>();
        services.AddSingleton<ILibraryStatsSyncService, LibraryStatsSyncService>();
        services.AddSingleton<ILibraryTransferService, LibraryTransferService>();

        // Transient, so each resolution builds a new processor with its own run state.
        // ActivatorUtilities fills its constructor from the container.
        services.AddTransient<ICleanProcessor>(sp =>
        {
            var processor = ActivatorUtilities.CreateInstance<CleanProcessor>(sp);
            // The captured options decide the starting mode, and a caller may still change it on
            // its own instance. For example, configure setting UseParallelProcessing to false
            // makes every new processor start single-threaded.
            processor.UseParallelProcessing = options.UseParallelProcessing;
            return processor;
        });
        services.AddSingleton<IImportService, ImportService>();
        services.AddSingleton<IImportVerificationService, ImportVerificationService>();

        services.AddSingleton<ITermsOfServiceService, TermsOfServiceService>();
        return services;
    }
}
