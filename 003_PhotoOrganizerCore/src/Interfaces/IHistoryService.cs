/*
 * Defines how processing histories are saved, listed, paged, counted and deleted. It builds two
 * storage paths for a timestamp string, one under an output directory and one in app data.
 * Histories load asynchronously, either streamed one by one to a callback or returned as a whole
 * list. HistoryUpdated and AllHistoriesLoaded let listeners react to changes and to the end of a
 * full load.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IHistoryService
{
    event EventHandler? HistoryUpdated;
    event EventHandler? AllHistoriesLoaded;
    void SaveHistory(ProcessingHistory history);
    List<ProcessingHistory> GetAllHistories();
    /// <summary>
    /// With the defaults, offset 0 and limit int.MaxValue, this asks for every history from the
    /// start; GetHistoryCount gives the total needed to page through with a smaller limit.
    /// </summary>
    List<ProcessingHistory> GetHistories(int offset = 0, int limit = int.MaxValue);
    int GetHistoryCount();
    void DeleteHistory(ProcessingHistory history);
    string GetLocalHistoryPath(string baseOutputDirectory, string timestamp);
    string GetAppDataHistoryPath(string timestamp);
    void MigrateHistoryYears(ProcessingHistory history);
    Task LoadAllHistoriesAsync(Action<ProcessingHistory> onHistoryLoaded);
    Task<List<ProcessingHistory>> LoadAllHistoriesAsync();

    /// <summary>
    /// Loads a metadata summary for every known history file.
    /// </summary>
    Task<List<ProcessingHistoryMetadata>> LoadAllHistoriesMetadataAsync();

    /// <summary>
    /// Passes every known history file's metadata to <paramref name="onMetadataLoaded"/> as each
    /// file is read. The returned task completes once all history files have been enumerated.
    /// </summary>
    Task EnumerateHistoriesMetadataAsync(Action<ProcessingHistoryMetadata> onMetadataLoaded);
}
