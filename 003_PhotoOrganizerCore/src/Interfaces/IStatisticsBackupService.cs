namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Service interface for statistics backup operations
/// </summary>
public interface IStatisticsBackupService
{
    /// <summary>
    /// Backs up TotalPhotos and MachineGuid
    /// </summary>
    void BackupStatistics(long totalPhotos, string machineGuid);

    /// <summary>
    /// Loads backed up statistics (TotalPhotos and MachineGuid)
    /// </summary>
    (long? TotalPhotos, string? MachineGuid, DateTime? LastUpdated, bool RegistryKeyDeleted) LoadBackupStatistics();

    /// <summary>
    /// Checks if local statistics appear suspiciously low (possible file corruption)
    /// </summary>
    /// <param name="localTotalPhotos">Current local TotalPhotos value</param>
    /// <param name="registryBackupPhotos">TotalPhotos from the backup</param>
    /// <param name="localMachineGuid">Current machine GUID</param>
    /// <param name="registryMachineGuid">Machine GUID from the backup</param>
    /// <returns>True if statistics appear suspicious</returns>
    bool IsSuspiciousBackup(long localTotalPhotos, long? registryBackupPhotos, string? localMachineGuid, string? registryMachineGuid, bool registryKeyDeleted);

    /// <summary>
    /// Clears the backup
    /// </summary>
    void ClearBackup();
}
