/*
 * At startup, checks whether the statistics file exists in the application data folder and
 * compares that with the backup count loaded from the registry through the backup service. A
 * missing file together with a stored backup count is treated as fraud. In that case the
 * statistics service is asked to recreate the file from that count. The outcome is kept in one
 * FraudDetectionState that GetFraudDetectionState returns, so InitializeFraudDetection has to run
 * first for that state to carry any result.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Service for detecting and responding to statistics file tampering (fraud detection).
/// </summary>
public class FraudDetectionService : IFraudDetectionService
{
    private readonly ILogger<FraudDetectionService> _logger;
    private readonly IStatisticsService _statisticsService;
    private readonly IStatisticsBackupService _statisticsBackupService;
    private readonly IApplicationDataPathProvider _pathProvider;
    /// <summary>
    /// Replaced as a whole when initialization fails. Otherwise its properties are set one at a
    /// time as each check completes.
    /// </summary>
    private FraudDetectionState _fraudState;

    /// <summary>
    /// Initializes a new instance of the <see cref="FraudDetectionService"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="statisticsService">The service for managing statistics data.</param>
    /// <param name="statisticsBackupService">The service for managing statistics backup in registry.</param>
    /// <param name="pathProvider">Provider for application data file system paths.</param>
    public FraudDetectionService(
        ILogger<FraudDetectionService> logger,
        IStatisticsService statisticsService,
        IStatisticsBackupService statisticsBackupService,
        IApplicationDataPathProvider pathProvider)
    {
        _logger = logger;
        _statisticsService = statisticsService;
        _statisticsBackupService = statisticsBackupService;
        _pathProvider = pathProvider;
        // Callers get this default state until initialization runs.
        _fraudState = new FraudDetectionState();
    }

    /// <summary>
    /// Initializes fraud detection by checking statistics file and registry backup state.
    /// </summary>
    public void InitializeFraudDetection()
    {
        try
        {
            _logger.LogInformation("Initializing fraud detection...");

            string statisticsPath = _pathProvider.GetApplicationDataSubPath("statistics.pxf");
            _fraudState.StatisticsFileMissing = !File.Exists(statisticsPath);

            _logger.LogInformation("Statistics file missing: {IsMissing}", _fraudState.StatisticsFileMissing);

            // Check registry backup values
            var (backupValue, _, _, isKeyDeleted) = _statisticsBackupService.LoadBackupStatistics();
            // Recorded for callers only; it plays no part in the fraud decision.
            _fraudState.RegistryKeyDeleted = isKeyDeleted;

            _logger.LogInformation("Registry backup photos: {BackupPhotos}, Registry key deleted: {KeyDeleted}", backupValue, isKeyDeleted);

            // Determine if fraud is detected
            _fraudState.FraudDetected = _fraudState.StatisticsFileMissing && backupValue.HasValue;

            // Fraud needs both conditions. With the file missing and a backup of 42, the file is
            // rebuilt from 42. With the file present, nothing is restored whatever the backup
            // holds.
            if (_fraudState.FraudDetected)
            {
                _fraudState.FraudPhotosFromRegistry = backupValue!.Value;
                _logger.LogWarning("FRAUD DETECTED: Registry backup value is {BackupPhotos}", _fraudState.FraudPhotosFromRegistry);

                try
                {
                    // A failed restore is only logged, so FraudDetected stays true even though the
                    // file was not recreated.
                    _statisticsService.RestoreStatisticsFromFile(_fraudState.FraudPhotosFromRegistry);
                    _logger.LogInformation("Statistics file restored from registry backup");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to restore statistics file from registry backup");
                }
            }
            else
            {
                _logger.LogInformation("No fraud detected");
            }

            _logger.LogInformation(
                "Fraud detection initialized. File missing: {FileMissing}, Fraud detected: {FraudDetected}",
                _fraudState.StatisticsFileMissing,
                _fraudState.FraudDetected);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during fraud detection initialization");
            // Any failure during the checks discards the partial results. It leaves a state that
            // reports the file as missing and no fraud.
            _fraudState = new FraudDetectionState
            {
                StatisticsFileMissing = true,
                RegistryKeyDeleted = false,
                FraudDetected = false,
                FraudPhotosFromRegistry = 0
            };
        }
    }

    /// <summary>
    /// Gets the current fraud detection state.
    /// </summary>
    /// <returns>A <see cref="FraudDetectionState"/> object containing the current fraud detection status.</returns>
    public FraudDetectionState GetFraudDetectionState()
    {
        // Reflects the last InitializeFraudDetection run, or the default state if it has not run.
        return _fraudState;
    }
}
