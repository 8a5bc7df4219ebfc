/*
 * Issues short-lived pairing sessions and long-lived HMAC-signed JWTs that let a mobile device
 * authenticate to the desktop. CreatePairingSession stores a session with a random secret,
 * CreatePairingCode attaches a four-digit code, SetPairingDeviceId records the phone, and
 * ValidatePairingCode consumes the session on a matching code and returns the device identity,
 * which GenerateJwt can sign into a token. ValidateJwt checks tokens against the same 32-byte key,
 * loaded from or written to a file under the application data path so it outlives a restart.
 * Sessions sit in a concurrent dictionary keyed by token and are dropped when found expired,
 * consumed, or after too many wrong codes.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoCleaner.Desktop.Security;

/// <summary>
/// JSON body pairing a session token with the code the user entered; the attributes fix the
/// camelCase property names.
/// </summary>
public sealed record ConfirmRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("sessionToken")]
    string SessionToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("pairingCode")]
    string PairingCode);

/// <summary>
/// JSON reply carrying the issued token under the name "jwt".
/// </summary>
public sealed record ConfirmResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("jwt")]
    string Jwt);

public sealed class MobileSessionTokenService : IMobileSessionTokenService
{
    /// <summary>
    /// Issuer and Audience are written into every JWT and required on validation, so changing
    /// either makes tokens already issued fail ValidateJwt.
    /// </summary>
    private const string Issuer = "PhotoCleaner-Desktop";
    private const string Audience = "PhotoCleaner-Mobile";
    /// <summary>
    /// Four digits give 10,000 possible codes; GeneratePairingCode derives its range from this.
    /// </summary>
    private const int PairingCodeLength = 4;
    private const int JwtExpirationDays = 30;
    private const int PairingSessionExpirationMinutes = 5;
    /// <summary>
    /// The fifth wrong code for a session removes that session.
    /// </summary>
    private const int MaxPairingCodeAttempts = 5;
    /// <summary>
    /// Length in bytes of both the signing key and each session secret; a persisted key file of any
    /// other length is discarded.
    /// </summary>
    private const int SigningKeyLength = 32;
    private const string SigningKeyFileName = "mobile-signing.key";

    private readonly ILogger<MobileSessionTokenService> _logger;
    private readonly string? _keyFilePath;
    private byte[] _signingKey;
    /// <summary>
    /// Keyed by session token with ordinal comparison; entries leave when a lookup finds them
    /// expired, on a matching code, after MaxPairingCodeAttempts failures, or on Reset and
    /// ClearPairingSessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, PairingSession> _pairingSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a device id to the code last validated for it; cleared together with the sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _validatedPairingCodes = new(StringComparer.Ordinal);

    public MobileSessionTokenService(ILogger<MobileSessionTokenService> logger, IApplicationDataPathProvider? pathProvider = null)
    {
        _logger = logger;
        // Persist the signing key so pairing survives a desktop restart.
        // Without persistence a signing key generated at startup
        // would die with the process and leave every paired phone with a token the
        // new key cannot verify — forcing a re-pair on every restart.
        _keyFilePath = ResolveKeyFilePath(pathProvider);
        // Must run after _keyFilePath is assigned, because LoadOrCreateSigningKey reads it.
        _signingKey = LoadOrCreateSigningKey();
    }

    public string CreatePairingSession(
        string? sessionToken = null,
        TimeSpan? lifetime = null,
        byte[]? secret = null)
    {
        // A null or blank token is replaced with a new GUID written as 32 hex digits.
        sessionToken = string.IsNullOrWhiteSpace(sessionToken) ? GenerateSecureToken() : sessionToken;
        var expiresAt = DateTime.UtcNow.Add(lifetime ?? TimeSpan.FromMinutes(PairingSessionExpirationMinutes));
        // A caller-supplied secret is kept only when exactly 32 bytes long; null or any other
        // length is replaced with 32 random bytes.
        var sessionSecret = secret is { Length: SigningKeyLength } ? secret : RandomNumberGenerator.GetBytes(SigningKeyLength);
        // Indexer assignment replaces any session already under this token, so its code, device
        // and failure count start over.
        _pairingSessions[sessionToken] = new PairingSession(sessionToken, expiresAt, sessionSecret);

        _logger.LogDebug("Created pairing session {SessionToken} expiring at {ExpiresAt}", sessionToken, expiresAt);
        return sessionToken;
    }

    /// <summary>
    /// Returns null for a blank, unknown or expired token; an expired entry is removed on the way
    /// out.
    /// </summary>
    public byte[]? GetSessionSecret(string sessionToken)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return null;
        }

        if (!_pairingSessions.TryGetValue(sessionToken, out var session))
        {
            return null;
        }

        if (session.IsExpired)
        {
            _pairingSessions.TryRemove(sessionToken, out _);
            return null;
        }

        return session.Secret;
    }

    /// <summary>
    /// Unlike GetSessionSecret, an unknown or expired session throws instead of returning null.
    /// </summary>
    public string CreatePairingCode(string sessionToken)
    {
        if (!_pairingSessions.TryGetValue(sessionToken, out var session))
        {
            throw new InvalidOperationException("Unknown pairing session token.");
        }

        if (session.IsExpired)
        {
            _pairingSessions.TryRemove(sessionToken, out _);
            throw new InvalidOperationException("Pairing session has expired.");
        }

        // Repeated calls return the code already set rather than minting a new one, so a code
        // already shown stays valid.
        if (!string.IsNullOrEmpty(session.PairingCode))
        {
            return session.PairingCode;
        }

        var code = GeneratePairingCode();
        session.SetPairingCode(code);

        _logger.LogDebug("Created pairing code for session {SessionToken}", sessionToken);
        return code;
    }

    /// <summary>
    /// Returns null on any failure and logs the reason; on success returns the device id and name
    /// set earlier by SetPairingDeviceId.
    /// </summary>
    public PairingValidationResult? ValidatePairingCode(string sessionToken, string pairingCode)
    {
        if (string.IsNullOrWhiteSpace(sessionToken) || string.IsNullOrWhiteSpace(pairingCode))
        {
            _logger.LogWarning("Pairing code validation failed: missing session token or pairing code");
            return null;
        }

        if (!_pairingSessions.TryGetValue(sessionToken, out var session))
        {
            _logger.LogWarning("Pairing code validation failed: unknown session token");
            return null;
        }

        if (session.IsExpired)
        {
            _pairingSessions.TryRemove(sessionToken, out _);
            _logger.LogWarning("Pairing code validation failed: session expired");
            return null;
        }

        // Comparison is exact and ordinal; a session with no code yet never matches, so every
        // attempt on it counts as a failure.
        if (!string.Equals(session.PairingCode, pairingCode, StringComparison.Ordinal))
        {
            // A few mistyped codes are allowed; after that the session ends, so the code cannot be guessed.
            if (session.RecordFailedAttempt() >= MaxPairingCodeAttempts)
                _pairingSessions.TryRemove(sessionToken, out _);
            _logger.LogWarning("Pairing code validation failed: code mismatch");
            return null;
        }

        // The session is removed as soon as the code matches, before the device check, so each
        // session can pass validation at most once.
        _pairingSessions.TryRemove(sessionToken, out _);

        if (session.DeviceId is null)
        {
            _logger.LogWarning("Pairing code validation failed: device identifier not set");
            return null;
        }

        _validatedPairingCodes[session.DeviceId] = pairingCode;

        _logger.LogInformation("Pairing code validated for device {DeviceId}", session.DeviceId);
        return new PairingValidationResult(session.DeviceId, session.DeviceName);
    }

    /// <summary>
    /// Must run before ValidatePairingCode; calling it again for the same token overwrites the
    /// device id and name.
    /// </summary>
    public void SetPairingDeviceId(string sessionToken, string deviceId, string? deviceName = null)
    {
        if (!_pairingSessions.TryGetValue(sessionToken, out var session))
        {
            throw new InvalidOperationException("Unknown pairing session token.");
        }

        if (session.IsExpired)
        {
            _pairingSessions.TryRemove(sessionToken, out _);
            throw new InvalidOperationException("Pairing session has expired.");
        }

        session.SetDeviceId(deviceId, deviceName);
    }

    /// <summary>
    /// The token carries sub as the device id, a unique jti and iat in Unix seconds, and expires 30
    /// days after issue; deviceName is added only when non-blank.
    /// </summary>
    public string GenerateJwt(string deviceId, string? deviceName = null)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("Device identifier cannot be null or empty.", nameof(deviceId));
        }

        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, deviceId),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N")),
            new(JwtRegisteredClaimNames.Iat, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
        };

        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            claims.Add(new Claim("deviceName", deviceName));
        }

        // Signed with the current _signingKey, so the token verifies only until Reset rotates the
        // key.
        var credentials = new SigningCredentials(new SymmetricSecurityKey(_signingKey), SecurityAlgorithms.HmacSha256);

        var token = new JwtSecurityToken(
            issuer: Issuer,
            audience: Audience,
            claims: claims,
            notBefore: null,
            expires: DateTime.UtcNow.AddDays(JwtExpirationDays),
            signingCredentials: credentials);

        var tokenHandler = new JwtSecurityTokenHandler();
        return tokenHandler.WriteToken(token);
    }

    public ClaimsPrincipal? ValidateJwt(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            _logger.LogWarning("JWT validation failed: empty token");
            return null;
        }

        // With inbound claim mapping off, "sub" keeps its JWT name, which GetDeviceId relies on to
        // find the device id.
        var tokenHandler = new JwtSecurityTokenHandler
        {
            MapInboundClaims = false
        };

        // A ClockSkew of zero makes a token invalid the moment its exp passes, with no grace
        // period.
        var validationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = Issuer,
            ValidateAudience = true,
            ValidAudience = Audience,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(_signingKey),
            ClockSkew = TimeSpan.Zero
        };

        try
        {
            var principal = tokenHandler.ValidateToken(token, validationParameters, out var validatedToken);

            // Even after the signature checks out, the header algorithm must be HS256; any other
            // algorithm, or a token that is not a JwtSecurityToken, is rejected.
            if (validatedToken is not JwtSecurityToken jwtToken || 
                !jwtToken.Header.Alg.Equals(SecurityAlgorithms.HmacSha256, StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.LogWarning("JWT validation failed: unsupported algorithm");
                return null;
            }

            return principal;
        }
        catch (SecurityTokenExpiredException)
        {
            // SecurityTokenExpiredException derives from SecurityTokenException, so this handler
            // must stay ahead of the general one to log expiry on its own.
            _logger.LogWarning("JWT validation failed: token expired");
            return null;
        }
        catch (SecurityTokenException ex)
        {
            _logger.LogWarning(ex, "JWT validation failed: invalid token");
            return null;
        }
    }

    /// <summary>
    /// Returns null when the principal is null or has no sub claim.
    /// </summary>
    public string? GetDeviceId(ClaimsPrincipal? principal) => principal?.FindFirst(JwtRegisteredClaimNames.Sub)?.Value;

    /// <summary>
    /// Rotating the key makes every JWT issued so far fail ValidateJwt, so each phone must pair
    /// again; the new key is written to disk so a restart keeps it.
    /// </summary>
    public void Reset()
    {
        _pairingSessions.Clear();
        _validatedPairingCodes.Clear();
        _signingKey = RandomNumberGenerator.GetBytes(SigningKeyLength);
        PersistSigningKey();
        _logger.LogInformation("Mobile session token service reset");
    }

    /// <summary>
    /// Unlike Reset, this keeps the signing key, so JWTs already issued stay valid.
    /// </summary>
    public void ClearPairingSessions()
    {
        _pairingSessions.Clear();
        _validatedPairingCodes.Clear();
        _logger.LogInformation("Mobile pairing sessions cleared");
    }

    // Resolve where the signing key is persisted. Returns null when no local data
    // directory is available, which falls back to an ephemeral key.
    private string? ResolveKeyFilePath(IApplicationDataPathProvider? pathProvider)
    {
        if (pathProvider is null)
        {
            return null;
        }

        try
        {
            var directory = pathProvider.GetApplicationDataSubPath("mobile");
            return Path.Combine(directory, SigningKeyFileName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Mobile signing key path unavailable — issued tokens will not survive a restart");
            return null;
        }
    }

    // Load the persisted signing key, or mint and persist a fresh one. A mere
    // restart keeps the key the paired phone already trusts, so it does not need to
    // pair again.
    private byte[] LoadOrCreateSigningKey()
    {
        if (_keyFilePath is not null)
        {
            try
            {
                if (File.Exists(_keyFilePath))
                {
                    var persisted = File.ReadAllBytes(_keyFilePath);
                    // A file of any other length is logged and then overwritten with a new key
                    // below.
                    if (persisted.Length == SigningKeyLength)
                    {
                        return persisted;
                    }

                    _logger.LogWarning(
                        "Discarding malformed mobile signing key at {KeyFile}",
                        _keyFilePath);
                }

                var key = RandomNumberGenerator.GetBytes(SigningKeyLength);
                // The path comes from Path.Combine with a directory, so it always has a directory
                // part.
                Directory.CreateDirectory(Path.GetDirectoryName(_keyFilePath)!);
                File.WriteAllBytes(_keyFilePath, key);
                return key;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not persist the mobile signing key — issued tokens will not survive a restart");
            }
        }

        // Reached when there is no key path or file access failed; the key then lives only in
        // memory for this process.
        return RandomNumberGenerator.GetBytes(SigningKeyLength);
    }

    // Best-effort write-through, for a key rotated on a live service (e.g. Reset).
    private void PersistSigningKey()
    {
        if (_keyFilePath is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_keyFilePath)!);
            // A write failure is only logged; _signingKey stays rotated in memory either way.
            File.WriteAllBytes(_keyFilePath, _signingKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist the mobile signing key");
        }
    }

    private static string GenerateSecureToken() => Guid.NewGuid().ToString("N");

    private static string GeneratePairingCode()
    {
        // With PairingCodeLength 4, max is 10000 and the draw is 0 to 9999; the "0000" format
        // pads, so 42 becomes "0042".
        var max = (int)Math.Pow(10, PairingCodeLength);
        var number = RandomNumberGenerator.GetInt32(0, max);
        return number.ToString(new string('0', PairingCodeLength), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Mutable per-session state; PairingCode, DeviceId and DeviceName start null and are set
    /// through the service's methods.
    /// </summary>
    private sealed class PairingSession
    {
        public PairingSession(string sessionToken, DateTime expiresAt, byte[] secret)
        {
            SessionToken = sessionToken;
            ExpiresAt = expiresAt;
            Secret = secret;
        }

        public string SessionToken { get; }

        public DateTime ExpiresAt { get; }

        public byte[] Secret { get; }

        public string? PairingCode { get; private set; }

        public string? DeviceId { get; private set; }

        public string? DeviceName { get; private set; }

        /// <summary>
        /// Expired only once UtcNow is strictly past ExpiresAt, which was also computed from
        /// UtcNow.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        public void SetPairingCode(string pairingCode) => PairingCode = pairingCode;

        private int _failedAttempts;

        /// <summary>
        /// Interlocked counts concurrent wrong guesses exactly and returns the new total, so the
        /// fifth failure returns 5.
        /// </summary>
        public int RecordFailedAttempt() => Interlocked.Increment(ref _failedAttempts);

        public void SetDeviceId(string deviceId, string? deviceName = null)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
        }
    }
}
