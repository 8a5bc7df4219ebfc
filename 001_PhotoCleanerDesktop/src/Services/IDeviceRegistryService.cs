/*
 * Contract for the store of trusted phone records: listing, display names, registration, renaming,
 * deletion and each device's raw pairing secret. Changes are asynchronous while lookups return at
 * once. The container also serves this same instance as IPairedDeviceCounter.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PhotoCleaner.Desktop.Services;

public interface IDeviceRegistryService
{
    IReadOnlyList<DeviceInfo> GetAllDevices();
    string GetDisplayName(string deviceId);
    Task RegisterOrUpdateAsync(string deviceId, string? deviceName = null, string? mobileOs = null);
    Task SetNameAsync(string deviceId, string name);
    Task DeleteDeviceAsync(string deviceId);

    /// <summary>
    /// Returns the raw per-device pairing secret, or <c>null</c> if the device is unknown or
    /// has no persisted secret.
    /// </summary>
    byte[]? GetPairingSecret(string deviceId);

    /// <summary>
    /// Persists the per-device HMAC pairing secret on the trusted device record.
    /// </summary>
    Task SetPairingSecretAsync(string deviceId, byte[] secret);
}
