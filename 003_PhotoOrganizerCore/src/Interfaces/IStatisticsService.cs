/*
 * Keeps global statistics across runs. Run records and extracted years feed the totals, scanned
 * content supplies photo, video and year figures, and mobile transfers get their own counter.
 * ResetStatistics and RestoreStatisticsFromFile act on the whole set, and Changed is raised for
 * listeners.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IStatisticsService
{
    event EventHandler? Changed;
    GlobalStatistics GetGlobalStatistics();
    void UpdateStatisticsWithYears(ProcessingHistory history, List<int> extractedYears);

    /// <summary>
    /// Updates the global statistics with the scanned library content
    /// (total photos/videos and the set of years).
    /// </summary>
    void UpdateContentStatistics(long totalPhotos, long totalVideos, IEnumerable<int> years);
    void RecordRun(ProcessingHistory history);
    void ResetStatistics();
    double GetAverageProcessingTimePerPhoto();
    long GetTotalPhotosProcessed();
    long GetTotalVideosProcessed();
    long GetTotalMediaProcessed();
    void RecordMobilePhotoTransferred();
    long GetTotalMobilePhotosTransferred();
    void RestoreStatisticsFromFile(long totalPhotosFromRegistry);
}
