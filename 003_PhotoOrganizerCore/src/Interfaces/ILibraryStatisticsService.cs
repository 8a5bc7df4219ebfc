/*
 * Tracks statistics for each library: they load by library id, take in a processing run, and have
 * their content totals either shifted by signed deltas and year sets or replaced with full totals.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface ILibraryStatisticsService
{
    /// <summary>
    /// Keyed by an id string, while the writing members take a whole LibraryEntry.
    /// </summary>
    LibraryStatistics LoadLibraryStatistics(string libraryId);
    void RecordRun(LibraryEntry library, ProcessingHistory history);

    /// <summary>
    /// Applies an incremental content change to the library's statistics:
    /// photo and video counters shift by the given deltas, and the set of years
    /// gains or loses the given years.
    /// </summary>
    void ApplyContentDelta(LibraryEntry library, long photosDelta, long videosDelta, IEnumerable<int> yearsToAdd, IEnumerable<int> yearsToRemove);

    /// <summary>
    /// Sets the library's content statistics from full totals and the set of years.
    /// </summary>
    void UpdateContentStatistics(LibraryEntry library, long totalPhotos, long totalVideos, IEnumerable<int> years);
}
