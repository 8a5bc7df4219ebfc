/*
 * In-app updates through Velopack's UpdateManager over the feed at VelopackUpdateOptions.UpdateUrl,
 * or the staging feed when none is set. An app not installed through Velopack (run from a build
 * folder, or without VelopackApp having run) never has an update: checks answer "none" and nothing
 * is downloaded. Checks and downloads are serialized by one semaphore, since the main view model
 * and App's startup task may call at the same time.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PhotoCleaner.Avalonia.Interfaces;
using PhotoCleaner.Avalonia.Options;
using Velopack;

namespace PhotoCleaner.Avalonia.Services;

public sealed class VelopackUpdateService : IVelopackUpdateService
{
    private readonly ILogger<VelopackUpdateService> _logger;
    private readonly Lazy<UpdateManager?> _manager;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>The release downloaded by this process, waiting for ApplyUpdateAndRestart.</summary>
    private volatile VelopackAsset? _downloaded;

    public VelopackUpdateService(IOptions<VelopackUpdateOptions> options, ILogger<VelopackUpdateService> logger)
    {
        _logger = logger;
        var url = string.IsNullOrWhiteSpace(options.Value.UpdateUrl)
            ? VelopackUpdateOptions.StagingUpdateUrl
            : options.Value.UpdateUrl;
        // UpdateManager's constructor throws when VelopackApp has not run (tests, tools), so it is
        // made on first use and a failure counts as "not installed".
        _manager = new Lazy<UpdateManager?>(() =>
        {
            try
            {
                return new UpdateManager(url);
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Velopack updates unavailable");
                return null;
            }
        });
    }

    /// <summary>The manager of an installed app, else null.</summary>
    private UpdateManager? Installed => _manager.Value is { IsInstalled: true } manager ? manager : null;

    public bool IsInstalled => Installed is not null;

    public bool HasPendingUpdate
    {
        get
        {
            if (_downloaded is not null) return true;
            try
            {
                return Installed?.UpdatePendingRestart is not null;
            }
            catch
            {
                return false;
            }
        }
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Installed is not { } manager) return new UpdateCheckResult(false, string.Empty);
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            return update is null
                ? new UpdateCheckResult(false, string.Empty)
                : new UpdateCheckResult(true, update.TargetFullRelease.Version.ToString());
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> CheckAndPrepareUpdateAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Installed is not { } manager) return false;
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            // Nothing newer on the feed: an update downloaded earlier may still be waiting.
            if (update is null) return HasPendingUpdate;

            await manager.DownloadUpdatesAsync(update, p => progress?.Report(p), cancellationToken).ConfigureAwait(false);
            _downloaded = update.TargetFullRelease;
            _logger.LogInformation("Update {Version} downloaded", update.TargetFullRelease.Version);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Exits the process and restarts into the downloaded release; returns only when the
    /// app is not installed.</summary>
    public void ApplyUpdateAndRestart()
    {
        if (Installed is not { } manager) return;
        manager.ApplyUpdatesAndRestart(_downloaded ?? manager.UpdatePendingRestart);
    }
}
