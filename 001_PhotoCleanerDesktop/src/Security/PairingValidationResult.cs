/*
 * Carries the identity a successful pairing check hands back to callers.
 */
namespace PhotoCleaner.Desktop.Security;

public sealed record PairingValidationResult(string DeviceId, string DeviceName);
