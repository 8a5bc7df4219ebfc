/*
 * Sends one engagement report to a configured endpoint and stores the identity the server returns.
 * CallEngagementApiAsync resolves the URL and gathers the app version, a hashed machine
 * fingerprint, an OS description, fraud flags, photo counters, drained feature-gate hits and a
 * paired-device count. CreateEngagementPayload turns these into JSON, and the method POSTs it. It
 * authenticates with the stored bearer token when user data is complete, and otherwise with an
 * attestation token. On success, the returned token, user id, machine GUID and referral code are
 * saved, and the entitlement service is refreshed. Exceptions are logged and not rethrown.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Options;
using PhotoOrganizer.Core.Models;
using IAppAttestationService = PhotoCleaner.Shared.Security.IAppAttestationService;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// The last four dependencies are optional and each null is tolerated. Without them, hits go out as
/// an empty array, the machine GUID comes from the registry, no entitlement refresh happens and
/// pairedDevices is sent as null.
/// </summary>
public sealed class EngagementApiService : IEngagementApiService
{
    private readonly ILogger<EngagementApiService> _logger;
    private readonly IAuthenticationService _authenticationService;
    private readonly IAppAttestationService _appAttestationService;
    private readonly IAppVersionService _appVersionService;
    private readonly IStatisticsService _statisticsService;
    private readonly IUserDataService _userDataService;
    private readonly IStatisticsBackupService _statisticsBackupService;
    private readonly IFraudDetectionService _fraudDetectionService;
    private readonly IOptions<ApiEndpointsOptions> _apiEndpointsOptions;
    private readonly IFeatureGateService? _featureGateService;
    private readonly IEntitlementService? _entitlementService;
    private readonly IMachineIdentityService? _machineIdentity;
    private readonly IPairedDeviceCounter? _pairedDevices;

    public EngagementApiService(
        ILogger<EngagementApiService> logger,
        IAuthenticationService authenticationService,
        IAppAttestationService appAttestationService,
        IAppVersionService appVersionService,
        IStatisticsService statisticsService,
        IUserDataService userDataService,
        IStatisticsBackupService statisticsBackupService,
        IFraudDetectionService fraudDetectionService,
        IOptions<ApiEndpointsOptions> apiEndpointsOptions,
            IFeatureGateService? featureGateService = null,
            IEntitlementService? entitlementService = null,
            IMachineIdentityService? machineIdentity = null,
            IPairedDeviceCounter? pairedDevices = null)
    {
        _logger = logger;
        _authenticationService = authenticationService;
        _appAttestationService = appAttestationService;
        _appVersionService = appVersionService;
        _statisticsService = statisticsService;
        _userDataService = userDataService;
        _statisticsBackupService = statisticsBackupService;
        _fraudDetectionService = fraudDetectionService;
        _apiEndpointsOptions = apiEndpointsOptions;
        _featureGateService = featureGateService;
        _entitlementService = entitlementService;
        _machineIdentity = machineIdentity;
        _pairedDevices = pairedDevices;
    }

    public async Task CallEngagementApiAsync()
    {

        // This is true only between DrainHits and the return of SendAsync. The catch block
        // re-queues drained hits only when the failure came before any response arrived.
        var hitsPending = false;
        try
        {
            var apiUrl = ResolveEngagementApiUrl();
            // ResolveEngagementApiUrl has already logged the reason, so nothing is gathered or
            // drained when the URL is unusable.
            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                return;
            }

            // Gather engagement data
            var version = _appVersionService.GetSemanticVersion();
            // An injected machine identity takes precedence. The registry fallback returns an
            // empty string on failure, and machineId is then just the hash of "|" plus the machine
            // name.
            var machineGuid = _machineIdentity?.GetMachineGuid() ?? GetMachineGuid();
            // For example, GUID "abc" and machine name "PC1" hash the text "abc|PC1", giving 64
            // lowercase hex characters.
            var machineId = ComputeMachineId(machineGuid, Environment.MachineName);
            var os = ResolveOsDescription();
            var fraudState = _fraudDetectionService.GetFraudDetectionState();
            var totalPhotos = _statisticsService.GetTotalPhotosProcessed();     // Primary counter
            var registryBackupPhotos = _statisticsBackupService.LoadBackupStatistics().TotalPhotos;  // Backup/reference

            // Keep registry backup fresher when current stats exceed backup and no fraud is detected.
            if (!fraudState.FraudDetected && totalPhotos > (registryBackupPhotos ?? 0))
            {
                // For example, with 120 current photos and no backup value (null counts as 0), the
                // backup is written with 120. With a backup of 150 it is left alone, so the backup
                // only moves upward.
                _statisticsBackupService.BackupStatistics(totalPhotos, machineGuid);
            }

            // Generate attestation token
            var attestationToken = _appAttestationService.GenerateAttestationToken();

            // Drain the pending feature gate hits and read the durable mobile-transfer counter.
            var featureGateHits = _featureGateService?.DrainHits() ?? Array.Empty<string>();
            // Set immediately after draining, so any exception from here until the response
            // arrives puts the drained hits back in the queue.
            hitsPending = true;
            var mobilePhotosTransferred = _statisticsService.GetTotalMobilePhotosTransferred();
            var pairedDevices = _pairedDevices?.GetPairedDeviceCount();

            // Create engagement data payload
            var engagementData = CreateEngagementPayload(version, machineId, machineGuid, os, totalPhotos,
                registryBackupPhotos, fraudState.StatisticsFileMissing, fraudState.RegistryKeyDeleted,
                featureGateHits, mobilePhotosTransferred, pairedDevices);

            // A request that exceeds the 10-second timeout throws, and the catch restores the
            // drained hits.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);

            // Check if we have an existing token for authentication
            var existingToken = _authenticationService.GetToken();
            var storedUserData = await _userDataService.LoadUserDataAsync();
            // A user counts as confirmed only when UserId, MachineGuid and ReferralCode, saved
            // from an earlier successful response, are all non-blank. A stored token alone is not
            // enough.
            var hasConfirmedUser = storedUserData != null
                && !string.IsNullOrWhiteSpace(storedUserData.UserId)
                && !string.IsNullOrWhiteSpace(storedUserData.MachineGuid?.ToString())
                && !string.IsNullOrWhiteSpace(storedUserData.ReferralCode);

            // Performance optimization: Use existing auth token to skip App Attestation
            if (!string.IsNullOrWhiteSpace(existingToken) && hasConfirmedUser)
            {
                request.Headers.Add("Authorization", $"Bearer {existingToken}");
                // Don't send attestation token if we have valid auth
            }
            else
            {
                // Sent whenever the bearer path does not apply, including when a token exists but
                // user data is incomplete.
                request.Headers.Add("X-App-Attestation", attestationToken);
            }
            request.Content = new StringContent(engagementData, Encoding.UTF8, "application/json");

            var response = await httpClient.SendAsync(request);
            // A response arrived, so hits are no longer restored by the catch block. A non-success
            // status restores them in the else branch instead.
            hitsPending = false;
            if (response.IsSuccessStatusCode)
            {
                // Save confirmed RegistryKey and token from response
                var responseContent = await response.Content.ReadAsStringAsync();
                // Case-insensitive matching lets camelCase JSON fields bind to the DTO's
                // PascalCase properties.
                var responseDto = System.Text.Json.JsonSerializer.Deserialize<PhotoCleaner.Shared.Dtos.EngagementResponseDto>(
                    responseContent,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (responseDto != null)
                {
                    // Load existing user data and update it
                    var existingUserData = await _userDataService.LoadUserDataAsync();
                    // Fields of an existing record that are not overwritten below are kept. A
                    // fresh record is created only when none is stored.
                    var userData = existingUserData ?? new Models.UserData();

                    // Update with confirmed RegistryKey and token from response
                    userData.Token = responseDto.Token;
                    // Null when the token is empty or not a readable JWT. A readable token without
                    // an exp claim yields DateTime.MinValue.
                    userData.TokenExpiration = ExtractTokenExpiration(responseDto.Token);
                    userData.UserId = responseDto.UserId;
                    userData.MachineGuid = responseDto.MachineGuid;
                    userData.ReferralCode = responseDto.ReferralCode;
                    userData.LastUpdated = DateTime.UtcNow;

                    // Saving comes before the entitlement refresh because
                    // EntitlementService.RefreshAsync reads the token back from user data.
                    // Refreshing first would resolve the previous token.
                    await _userDataService.SaveUserDataAsync(userData);

                    // Also persist token in auth service (satellite file + memory)
                    // so MobileHub can authenticate without waiting for the next engagement handshake
                    _authenticationService.SaveToken(responseDto.Token);

                    // Re-derive the entitlement from the new token.
                    if (_entitlementService != null)
                        await _entitlementService.RefreshAsync();

                    _logger.LogInformation("User data saved - UserId: {UserId}, MachineGuid: {MachineGuid}, ReferralCode: {ReferralCode}, IsNewUser: {IsNewUser}",
                        userData.UserId, userData.MachineGuid, userData.ReferralCode, responseDto.IsNewUser);
                }
            }
            else
            {
                // A non-success status means the server did not take the hits, so the last drained
                // batch is queued again for the next call.
                _featureGateService?.RestoreLastDrain();
            }

            // Logged for both success and non-success status codes.
            _logger.LogInformation("Engagement API call completed: {StatusCode}", response.StatusCode);
        }
        catch (Exception ex)
        {
            // Engagement was not confirmed — the drained feature gate hits are re-queued for the next attempt.
            if (hitsPending)
                _featureGateService?.RestoreLastDrain();

            _logger.LogWarning(ex, "Engagement API call failed");
            // Don't throw - this is background processing
        }
    }

    /// <summary>
    /// Returns the configured URL, or null when it is blank or contains '{'. A value such as
    /// "{EngagementUrl}" is treated as an unresolved template and rejected.
    /// </summary>
    private string? ResolveEngagementApiUrl()
    {
        // Read the concrete value from the options object.
        var url = _apiEndpointsOptions.Value.EngagementApi.Value;

        if (string.IsNullOrWhiteSpace(url) || url.Contains('{'))
        {
            _logger.LogError(
                "Engagement API URL is not configured or contains unresolved placeholders: {Url}",
                url);
            return null;
        }

        return url;
    }

    /// <summary>
    /// Reads MachineGuid from HKLM\SOFTWARE\Microsoft\Cryptography. A missing key, a blank value or
    /// any exception (for example on a platform without a registry) yields an empty string.
    /// </summary>
    private static string GetMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            if (key != null)
            {
                var guid = key.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(guid)) return guid;
            }
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Salted machine fingerprint: SHA-256(machineGuid + "|" + machineName), lowercase hex.
    /// </summary>
    internal static string ComputeMachineId(string machineGuid, string machineName)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid + "|" + machineName));
        // Convert.ToHexString produces uppercase text, so the result is lowercased to match the
        // documented form.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the exp claim without validating the signature. An empty or unreadable token, or any
    /// parsing exception, gives null.
    /// </summary>
    private static DateTime? ExtractTokenExpiration(string token)
    {
        if (string.IsNullOrEmpty(token))
            return null;

        try
        {
            var jwtEncodedString = token;
            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            if (!handler.CanReadToken(jwtEncodedString))
                return null;

            var decodedToken = handler.ReadJwtToken(jwtEncodedString);
            return decodedToken.ValidTo; // exp claim
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Non-macOS systems report Environment.OSVersion as is. On macOS the trimmed output of sw_vers
    /// is prefixed with "macOS ".
    /// </summary>
    private static string ResolveOsDescription()
    {
        if (!OperatingSystem.IsMacOS())
            return Environment.OSVersion.ToString();

        // macOS: ask sw_vers for the product version, waiting at most two seconds for it to exit.
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/sw_vers", "-productVersion")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using var process = System.Diagnostics.Process.Start(psi);
            if (process != null)
            {
                // Standard output is read to the end before waiting, so the child cannot block on
                // a full pipe while this side waits for it to exit.
                var version = process.StandardOutput.ReadToEnd().Trim();
                if (process.WaitForExit(2000) && process.ExitCode == 0 && !string.IsNullOrWhiteSpace(version))
                {
                    return $"macOS {version}";
                }
            }
        }
        catch
        {
        }

        // Used when sw_vers cannot start, does not exit within two seconds, exits non-zero, prints
        // nothing or throws.
        return $"macOS ({Environment.OSVersion})";
    }

    private static string CreateEngagementPayload(string version, string machineId, string machineGuid, string os, long totalPhotos,
        long? registryBackupPhotos, bool statisticsFileMissing, bool registryKeyDeleted,
        IReadOnlyCollection<string>? featureGateHits, long mobilePhotosTransferred, int? pairedDevices)
    {
        // The JSON keys are the anonymous members' names as written. Null values such as
        // registryBackupPhotos or pairedDevices are serialized as null, and an empty hit list
        // becomes [].
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            version,
            machineId,
            machineGuid,
            os,
            totalPhotos,
            registryBackupPhotos,
            statisticsFileMissing,
            registryKeyDeleted,
            // "Feature|data" entries for gated features that were checked while locally unentitled.
            featureGateHits,
            // Cumulative photos received from the mobile app.
            mobilePhotosTransferred,
            // Paired device count; null when no counter is available.
            pairedDevices,
        });
    }
}
