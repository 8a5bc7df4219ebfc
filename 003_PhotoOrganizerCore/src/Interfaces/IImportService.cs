/*
 * Copies a list of source files into a library path and can delete the sources afterwards. An
 * async callback is awaited for each file's progress, cancellation is honored, and a run result is
 * returned alongside the ImportCompleted event.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IImportService
{
    event EventHandler<ImportCompletedEventArgs> ImportCompleted;

    Task<ImportRunResult> ImportAsync(
        IReadOnlyList<string> sourceFilePaths,
        string targetLibraryPath,
        bool deleteSources,
        Func<ImportFileProgress, Task> onFileProgress,
        CancellationToken cancellationToken);
}
