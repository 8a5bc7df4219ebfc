/*
 * Stores a per-user registry copy of the total photo count, the machine GUID and a UTC timestamp,
 * reads it back, and judges whether local statistics look tampered with. LoadBackupStatistics
 * returns a tuple whose last flag is true only when the key itself is missing. IsSuspiciousBackup
 * takes those parts with the local values and checks, in order: key missing, no data, GUID
 * mismatch, and a drop of more than 1000 photos. Every registry access logs a warning on failure
 * instead of throwing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Service for backing up statistics to Windows Registry for fraud detection
/// </summary>
public sealed class StatisticsBackupService : IStatisticsBackupService
{
    private readonly ILogger<StatisticsBackupService> _logger;
    /// <summary>
    /// The path is relative to HKEY_CURRENT_USER, so each Windows user has their own backup.
    /// </summary>
    private const string RegistryPath = @"SOFTWARE\PhotoCleaner\Statistics";
    private const string BackupValueName = "TotalPhotosBackup";
    private const string TimestampValueName = "BackupTimestamp";
    private const string MachineGuidValueName = "MachineGuid";

    public StatisticsBackupService(ILogger<StatisticsBackupService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Backup total photos to registry
    /// </summary>
    public void BackupStatistics(long totalPhotos, string machineGuid)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (key != null)
            {
                // Stored as QWord so the 64-bit count reads back as a boxed long. The long? cast
                // in the load method depends on that.
                key.SetValue(BackupValueName, totalPhotos, RegistryValueKind.QWord);
                // DateTime.TryParse in the load method reads the trailing Z as UTC and returns the
                // time converted to local.
                key.SetValue(TimestampValueName, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), RegistryValueKind.String);
                key.SetValue(MachineGuidValueName, machineGuid, RegistryValueKind.String);
                _logger.LogDebug("Statistics backed up to registry: {TotalPhotos} photos for MachineGuid {MachineGuid}", totalPhotos, machineGuid);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to backup statistics to registry");
        }
    }

    /// <summary>
    /// Load backup statistics from registry
    /// </summary>
    public (long? TotalPhotos, string? MachineGuid, DateTime? LastUpdated, bool RegistryKeyDeleted) LoadBackupStatistics()
    {
        try
        {
            // Opened read-only. Null means the key does not exist.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key == null)
            {
                _logger.LogDebug("No registry backup found - key may have been deleted");
                return (null, null, null, true); // Registry key deleted - suspicious
            }

            // A value stored as another kind, such as a DWord (boxed int), fails the long? cast
            // and becomes null.
            var backupValue = key.GetValue(BackupValueName) as long?;
            var machineGuid = key.GetValue(MachineGuidValueName) as string;
            var timestampStr = key.GetValue(TimestampValueName) as string;
            DateTime? timestamp = null;
            
            if (!string.IsNullOrEmpty(timestampStr) && DateTime.TryParse(timestampStr, out var ts))
            {
                timestamp = ts;
            }

            _logger.LogDebug("Registry backup loaded: {TotalPhotos} photos, MachineGuid {MachineGuid}, Timestamp {Timestamp}", backupValue, machineGuid, timestamp);
            return (backupValue, machineGuid, timestamp, false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load statistics backup from registry");
            // On a read error the deleted flag is false, so a key that cannot be read counts as no
            // backup rather than as suspicious.
            return (null, null, null, false);
        }
    }

    /// <summary>
    /// Detect suspicious statistics based on MachineGuid, total photos difference, or registry key deletion
    /// </summary>
    public bool IsSuspiciousBackup(long localTotalPhotos, long? registryBackupPhotos, string localMachineGuid, string? registryMachineGuid, bool registryKeyDeleted)
    {
        // Registry key deleted = clear fraud attempt
        if (registryKeyDeleted)
        {
            _logger.LogWarning("Registry key deletion detected - clear fraud attempt");
            return true;
        }

        // No registry backup available - can't detect fraud
        if (!registryBackupPhotos.HasValue || string.IsNullOrEmpty(registryMachineGuid))
        {
            // A missing count or GUID means there is nothing to compare, so the result is not
            // suspicious.
            return false;
        }

        // Different machine GUID = clear fraud
        if (!string.Equals(localMachineGuid, registryMachineGuid, StringComparison.OrdinalIgnoreCase))
        {
            // GUIDs are compared ignoring case, so the same GUID in different letter case matches.
            _logger.LogWarning("Machine GUID mismatch detected: Local={LocalMachineGuid}, Registry={RegistryMachineGuid}", localMachineGuid, registryMachineGuid);
            return true;
        }

        // Check for impossible difference (e.g., local count decreased)
        var difference = registryBackupPhotos.Value - localTotalPhotos;
        // Only a drop counts. A registry value of 5000 with 3500 local gives 1500, which is
        // suspicious; 4500 local gives 500, which is not; a local value above the registry value
        // gives a negative difference, which is not.
        if (difference > 1000) // More than 1000 photos difference = suspicious
        {
            _logger.LogWarning("Suspicious statistics difference detected: Registry={RegistryPhotos}, Local={LocalPhotos}, Difference={Difference}", registryBackupPhotos.Value, localTotalPhotos, difference);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clear backup from registry
    /// </summary>
    public void ClearBackup()
    {
        try
        {
            // Opened writable so values can be deleted. The key itself stays, so a later load
            // returns nulls with the deleted flag false, which is not suspicious.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            if (key != null)
            {
                key.DeleteValue(BackupValueName, throwOnMissingValue: false);
                key.DeleteValue(TimestampValueName, throwOnMissingValue: false);
                key.DeleteValue(MachineGuidValueName, throwOnMissingValue: false);
                _logger.LogDebug("Registry backup cleared");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear registry backup");
        }
    }
}
