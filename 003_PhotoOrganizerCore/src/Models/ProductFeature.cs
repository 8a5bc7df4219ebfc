/*
 * Members take implicit values from 0 in declaration order. OrganizeQuota is 0 and
 * CrossMachineLibraryAccess is 15, so inserting a member anywhere but the end shifts every later
 * number.
 */
namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Stable ids for gated product features.
/// </summary>
public enum ProductFeature
{
    OrganizeQuota,
    VideoSizeLimit,
    ByteForByteVerification,
    ParallelProcessing,
    MultipleLibraries,
    PoolLibraries,
    InterLibraryTransfer,
    MultipleDevices,
    MobileLibraryCreation,
    BackgroundAgent,
    VaultLibrary,
    AdvancedTools,
    FaceDetection,
    SmartDetection,
    ProMediaFormats,
    CrossMachineLibraryAccess,
    PhotoEditingWatermarkRemoval,
    AutomationRules,
    MultiplePoolLibraries,
}
