/*
 * Drives one import run from a source folder into a target library, with pause, resume and cancel
 * while it is in flight. Progress and completion are reported through events.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Copies and organizes the media of a source folder into a target library.
/// </summary>
public interface ICleanProcessor
{
    /// <summary>
    /// When true, files are analysed in parallel; false runs single-threaded.
    /// </summary>
    bool UseParallelProcessing { get; set; }
    /// <summary>
    /// Raised as the run advances, on a 0–100 scale.
    /// </summary>
    event EventHandler<ProgressEventArgs>? ProgressChanged;
    /// <summary>
    /// Raised when a run ends, with its history and whether it was cancelled.
    /// </summary>
    event EventHandler<ProcessingCompletedEventArgs>? ProcessingCompleted;
    bool IsRunning { get; }
    bool IsPaused { get; }
    /// <summary>
    /// Asks the running import to stop at its next poll point.
    /// </summary>
    void Pause();
    /// <summary>
    /// Lets a paused import continue.
    /// </summary>
    void Resume();
    /// <summary>
    /// Runs one import; throws InvalidOperationException if a run is already in progress.
    /// </summary>
    Task RunAsync(string sourceDirectory, string targetDirectory, DuplicateHandling duplicateHandling,
        bool generateReports, CopyVerificationLevel verificationLevel, ImportMediaFilter filter, CancellationToken token);
    void Cancel();
}
