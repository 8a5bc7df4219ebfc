/*
 * Detects at startup whether the statistics file was deleted while a backup count remains, and
 * keeps the outcome for later reads.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IFraudDetectionService
{
    void InitializeFraudDetection();
    /// <summary>
    /// State from the last InitializeFraudDetection run, or the default state before it has run.
    /// </summary>
    FraudDetectionState GetFraudDetectionState();
}
