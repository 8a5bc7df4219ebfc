using System.Security.Claims;

namespace PhotoCleaner.Desktop.Security;

/// <summary>
/// Issues and validates session tokens, pairing codes, and JWTs used by the Mobile app
/// to authenticate against the Desktop receive endpoint.
/// </summary>
public interface IMobileSessionTokenService
{
    /// <summary>
    /// Creates a new pairing session and returns its session token.
    /// </summary>
    string CreatePairingSession(string? sessionToken = null, TimeSpan? lifetime = null, byte[]? secret = null);

    /// <summary>
    /// Returns the secret bytes of the given session, or <c>null</c> if there is none.
    /// </summary>
    byte[]? GetSessionSecret(string? sessionToken);

    /// <summary>
    /// Pins the pairing session to a single device.
    /// </summary>
    void SetPairingDeviceId(string sessionToken, string deviceId, string? deviceName = null);

    /// <summary>
    /// Generates a pairing code bound to <paramref name="sessionToken"/>.
    /// </summary>
    string CreatePairingCode(string sessionToken);

    /// <summary>
    /// Validates a pairing attempt and, on success, returns the authenticated device's identity.
    /// </summary>
    PairingValidationResult? ValidatePairingCode(string sessionToken, string pairingCode);

    /// <summary>Issues a fresh JWT for the supplied device ID.</summary>
    string GenerateJwt(string deviceId, string? deviceName = null);

    /// <summary>Validates a JWT and returns its principal, or <c>null</c> if invalid/expired.</summary>
    ClaimsPrincipal? ValidateJwt(string token);

    /// <summary>Reads the device ID claim from a validated principal.</summary>
    string? GetDeviceId(ClaimsPrincipal principal);

    /// <summary>Clears the current session.</summary>
    void Reset();

    /// <summary>
    /// Clears every pending pairing session.
    /// </summary>
    void ClearPairingSessions();
}
