/*
 * Describes a device asking to pair; the request is answered by completing Accepted.
 */
namespace PhotoCleaner.Desktop.Services;
public record DevicePairingRequestEventArgs(
    string DeviceId,
    string DeviceName,
    string? MobileOs,
    TaskCompletionSource<bool> Accepted);
