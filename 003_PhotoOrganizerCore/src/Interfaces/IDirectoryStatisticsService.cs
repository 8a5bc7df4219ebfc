/*
 * Loads, saves and updates the cumulative statistics kept for each output folder, reads the years
 * found in photo metadata, and lists the statistics of every known folder.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IDirectoryStatisticsService
{
    DirectoryStatistics LoadDirectoryStatistics(string targetDirectory);
    void SaveDirectoryStatistics(DirectoryStatistics statistics);
    /// <summary>
    /// Folds one run's history and its extracted years into the folder's stored totals.
    /// </summary>
    void UpdateDirectoryStatistics(string targetDirectory, ProcessingHistory history, List<int> extractedYears);
    List<int> ExtractYearsFromFiles(IEnumerable<string> filePaths);
    List<DirectoryStatistics> GetAllDirectoryStatistics();
}
