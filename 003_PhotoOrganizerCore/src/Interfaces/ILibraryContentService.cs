/*
 * Keeps a content index for each library, keyed by the library's directory path. Entries are
 * added, removed by path or by entry, listed or counted over optional UTC bounds, soft-deleted and
 * restored, and marked verified with stamps. ScanLibraryAsync walks the library and reports
 * through batch, per-entry and enumerated-count callbacks, honoring both cancellation and a
 * PauseToken. Repair and prune passes return counts, and Changed signals edits. HasIndex,
 * HasInterruptedScan and IsIndexCached let a caller choose between scanning, resuming and
 * prewarming before reading.
 */
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface ILibraryContentService
{
    event EventHandler? Changed;

    IReadOnlyList<LibraryContentEntry> AddEntries(string libraryDirectoryPath, IEnumerable<LibraryContentEntry> entries);

    /// <summary>
    /// Path-based overload; the overload below names the same index records through
    /// LibraryContentEntry objects instead.
    /// </summary>
    void RemoveEntries(string libraryDirectoryPath, IEnumerable<string> filePaths);

    /// <summary>
    /// Removes the entries identified by <paramref name="entries"/> from the library's index.
    /// </summary>
    void RemoveEntries(string libraryDirectoryPath, IEnumerable<LibraryContentEntry> entries);

    /// <summary>
    /// fromUtc and toUtc are both nullable; CountEntries takes the same three arguments, so a list
    /// and its count for one range are requested with identical values.
    /// </summary>
    IReadOnlyList<LibraryContentEntry> GetEntries(string libraryDirectoryPath, DateTime? fromUtc = null, DateTime? toUtc = null);

    int CountEntries(string libraryDirectoryPath, DateTime? fromUtc, DateTime? toUtc);

    /// <summary>
    /// Returns the (year, month) pairs present in the library's index.
    /// </summary>
    IReadOnlyList<(int Year, int Month)> GetIndexedMonths(string libraryDirectoryPath);
    /// <summary>
    /// Lists the soft-deleted entries that RestoreEntries, which takes the same entry type, can
    /// bring back.
    /// </summary>
    IReadOnlyList<LibraryContentEntry> GetDeletedEntries(string libraryDirectoryPath);

    /// <summary>
    /// Re-adds previously deleted entries to the index.
    /// Returns the count actually restored.
    /// </summary>
    int RestoreEntries(string libraryDirectoryPath, IEnumerable<LibraryContentEntry> entries);

    /// <summary>
    /// Takes LibraryVerificationStamp values rather than entries and returns nothing, so callers
    /// get no count of the stamps that were applied.
    /// </summary>
    void MarkVerified(string libraryDirectoryPath, IEnumerable<LibraryVerificationStamp> stamps);

    /// <summary>
    /// The index-state queries take only the path and return bool, so a caller can check them
    /// before starting ScanLibraryAsync or PrewarmIndexAsync.
    /// </summary>
    bool HasIndex(string libraryDirectoryPath);

    /// <summary>
    /// True when a scan of the library was interrupted before it finished.
    /// </summary>
    bool HasInterruptedScan(string libraryDirectoryPath);

    /// <summary>
    /// Loads the index for a library into the in-memory cache ahead of its first use.
    /// </summary>
    Task PrewarmIndexAsync(string libraryDirectoryPath);

    /// <summary>
    /// True when the library's content index is already held in the in-memory cache.
    /// </summary>
    bool IsIndexCached(string libraryDirectoryPath);

    /// <summary>
    /// Scans the library and reports its media entries in batches.
    /// </summary>
    /// <param name="onBatch">Invoked with each batch of entries.</param>
    /// <param name="onIndexed">Invoked for each entry that was indexed by the scan.</param>
    Task ScanLibraryAsync(
        string libraryDirectoryPath,
        Action<IReadOnlyList<LibraryContentEntry>> onBatch,
        CancellationToken cancellationToken,
        PauseToken pauseToken,
        Action<LibraryContentEntry>? onIndexed,
        Action<int>? onEnumerated = null);

    /// <summary>
    /// Regenerates missing or stale thumbnails for the library's indexed entries.
    /// </summary>
    Task<int> RepairThumbnailsAsync(string libraryDirectoryPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Prunes index entries whose files are missing on disk.
    /// </summary>
    Task<int> PruneMissingEntriesAsync(string libraryDirectoryPath, CancellationToken cancellationToken = default);
}
