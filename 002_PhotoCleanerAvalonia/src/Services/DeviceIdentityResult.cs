using Avalonia.Controls;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Outcome of the desktop device-identity prompt — whether this is a new device and, if so,
/// what to name it or which existing device row to replace.
/// </summary>
public sealed record DeviceIdentityResult(
    bool IsNewDevice,
    string? ReplaceDeviceId,
    string NewDeviceName);
