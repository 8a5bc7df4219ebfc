/*
 * Contract for per-device import history, read back as a set of asset IDs and mergeable between
 * device IDs.
 */
namespace PhotoCleaner.Desktop.Services;

public interface IMobileHistoryService
{
    Task RecordImportAsync(string deviceId, string assetId, string fileName, DateTime photoDate);
    HashSet<string> GetImportedAssetIds(string deviceId);
    Task DeleteHistoryAsync(string deviceId);
    Task MergeHistoryAsync(string fromDeviceId, string toDeviceId);
}
