/*
 * Watches one file and raises FileReady with its text when it is created, changed or already
 * present at start. It also keeps a processed/total count, exposed as a percentage and raised as
 * ProgressUpdated.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IFileWatcherService : IDisposable
{
    event EventHandler<FileReadyEventArgs>? FileReady;
    event EventHandler<ProgressUpdateEventArgs>? ProgressUpdated;
    bool IsWatching { get; }
    string? CurrentFilePath { get; }
    /// <summary>
    /// Percentage from the last ReportProgress counts, 0 when the total is 0.
    /// </summary>
    double Progress { get; }
    /// <summary>
    /// Starts watching the file, replacing any earlier watcher.
    /// </summary>
    void StartWatching(string filePath);
    void StopWatching();
    void ReportProgress(int processedItems, int totalItems);
}
