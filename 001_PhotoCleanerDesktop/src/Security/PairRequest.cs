/*
 * JSON body a phone sends to pair, naming the session and itself; the device name may be omitted.
 */
using System.Text.Json.Serialization;

namespace PhotoCleaner.Desktop.Security;

public sealed record PairRequest(
    [property: JsonPropertyName("sessionToken")] string SessionToken,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceName")] string? DeviceName = null);
