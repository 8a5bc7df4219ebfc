/*
 * Describes a completed pairing, with optional device name and mobile OS.
 */
namespace PhotoCleaner.Desktop.Services;
public record DevicePairedEventArgs(string DeviceId, string? DeviceName = null, string? MobileOs = null);
