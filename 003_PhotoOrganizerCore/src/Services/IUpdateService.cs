/*
 * Checks for, downloads and applies updates, with optional messages, progress reporting and
 * cancellation. NewVersion exposes the version that was found, and UpdateStage names the steps.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

public interface IUpdateService
{
    Task<bool> CheckForUpdatesAsync();
    Task<bool> CheckForUpdatesAsync(bool showMessages);
    Task<bool> UpdateApplicationAsync(IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<UpdateInfo?> GetLatestVersionAsync();
    string? NewVersion { get; }
}

/// <summary>
/// Runs from Checking through Complete, with Error as a separate end state.
/// </summary>
public enum UpdateStage
{
    Checking,
    Downloading,
    Installing,
    Complete,
    Error
}
