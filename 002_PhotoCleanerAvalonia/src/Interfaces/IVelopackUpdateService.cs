/*
 * Checks the update feed, downloads an update ahead of time, and applies it with a restart.
 */
namespace PhotoCleaner.Avalonia.Interfaces;

public interface IVelopackUpdateService
{
    /// <summary>True once an update has been downloaded and waits for ApplyUpdateAndRestart.</summary>
    bool HasPendingUpdate { get; }

    /// <summary>False when the app was not installed through Velopack (run from a build folder).</summary>
    bool IsInstalled { get; }

    Task<UpdateCheckResult> CheckForUpdateAsync();

    /// <summary>Checks and downloads the update; true when one is ready to apply.</summary>
    Task<bool> CheckAndPrepareUpdateAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    void ApplyUpdateAndRestart();
}

public sealed record UpdateCheckResult(bool IsUpdateAvailable, string AvailableVersion);
