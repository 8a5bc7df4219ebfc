/*
 * Finds, creates and stores the referral code for this machine and exchanges referral data with a
 * backend. GetOrCreateReferralCodeAsync looks in user data, then referral.pcdata, then a legacy
 * JSON file, and only then derives a code by hashing the id from GetMachineGuid, saving it through
 * SaveReferralCodeAsync. UpdateNicknameAsync stores a nickname and pushes it through
 * SendReferralToAzureAsync, which never throws. RegisterReferralAsync posts with the stored bearer
 * token and writes the returned token and profile into user data. The link and share builders read
 * configured endpoints, with a fixed landing-page fallback.
 */
using System.Linq;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Options;
using PhotoOrganizer.Core.Pcdt;
using PhotoOrganizer.Core.Services;
using PhotoCleaner.Shared.Dtos;
using PhotoCleaner.Shared.Services;
using JwtHandler = System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler;
using System;
using System.Management;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PhotoOrganizer.Infrastructure.Services;

/// <summary>
/// Service to manage referral system and coupon generation
/// </summary>
public class ReferralService : IReferralService
{
    private readonly ILogger<ReferralService> _logger;
    private readonly HttpClient _httpClient;
    private readonly IUserDataService _userDataService;
    private readonly ApiEndpointsOptions _apiEndpoints;
    private readonly IAuthenticationService _authenticationService;
    private readonly ISocialShareUrlGenerator _socialShareUrlGenerator;
    private readonly IRootPcdtFileService _rootPcdtFileService;
    /// <summary>
    /// Path of the current referral file, read by GetOrCreateReferralCodeAsync and written by
    /// SaveReferralCodeAsync, both passing the same second argument, 5.
    /// </summary>
    private readonly string _storageFilePath;
    private readonly string _legacyStorageFilePath;
    /// <summary>
    /// Used by GetReferralLandingPageUrl whenever the configured landing page is blank.
    /// </summary>
    private const string DefaultReferralLandingPage = "https://www.photo-app.example/index.html";

    /// <summary>
    /// Passes a null storage directory, so the path comes from the path provider or from the local
    /// application data folder.
    /// </summary>
    public ReferralService(
        ILogger<ReferralService> logger,
        HttpClient httpClient,
        IUserDataService userDataService,
        IAuthenticationService authenticationService,
        ISocialShareUrlGenerator socialShareUrlGenerator,
        IOptions<ApiEndpointsOptions> apiEndpointsOptions,
        PhotoOrganizer.Core.Interfaces.IApplicationDataPathProvider pathProvider,
        IRootPcdtFileService? rootPcdtFileService = null)
        : this(logger, httpClient, userDataService, authenticationService, socialShareUrlGenerator,
            apiEndpointsOptions, pathProvider, null, rootPcdtFileService)
    {
    }

    internal ReferralService(
        ILogger<ReferralService> logger,
        HttpClient httpClient,
        IUserDataService userDataService,
        IAuthenticationService authenticationService,
        ISocialShareUrlGenerator socialShareUrlGenerator,
        IOptions<ApiEndpointsOptions> apiEndpointsOptions,
        PhotoOrganizer.Core.Interfaces.IApplicationDataPathProvider pathProvider,
        string? storageDirectory,
        IRootPcdtFileService? rootPcdtFileService = null)
    {
        _logger = logger;
        _httpClient = httpClient;
        _userDataService = userDataService;
        _authenticationService = authenticationService;
        _socialShareUrlGenerator = socialShareUrlGenerator;
        // Without an injected file service, a new RootPcdtFileService is created, so reads and
        // writes always have a service to use.
        _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
        _apiEndpoints = apiEndpointsOptions.Value;
        // Precedence runs as follows: a non-empty storageDirectory first, else the provider's
        // ApplicationDataDirectory, else a fixed subfolder of LocalApplicationData. A provider
        // that returns null also reaches the last case.
        var snapstatsPath = !string.IsNullOrEmpty(storageDirectory)
            ? storageDirectory
            : pathProvider?.ApplicationDataDirectory
              ?? Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                  "rendaRen", "Pixfolia");
        // The directory is created once here, so later writes of referral.pcdata find the folder
        // in place; the call does nothing if it already exists.
        Directory.CreateDirectory(snapstatsPath);
        _storageFilePath = Path.Combine(snapstatsPath, "referral.pcdata");
        
        // Legacy file for migration
        _legacyStorageFilePath = Path.Combine(snapstatsPath, "referral.json");
    }

    /// <summary>
    /// Gets the stored referral code or creates a new one from the machine GUID
    /// </summary>
    public async Task<ReferralCode> GetOrCreateReferralCodeAsync()
    {
        try
        {
            // FIRST: Try to get referral code from user.snapstats (centralized storage)
            var userData = await _userDataService.LoadUserDataAsync();
            // User data takes priority over both files. If its MachineGuid is missing,
            // GetMachineGuid fills it, which may query the registry or WMI.
            if (userData != null && !string.IsNullOrEmpty(userData.ReferralCode))
            {
                _logger.LogInformation("Loaded referral code from user.snapstats: {Code}", userData.ReferralCode);
                return new ReferralCode
                {
                    Code = userData.ReferralCode,
                    MachineGuid = userData.MachineGuid ?? GetMachineGuid(),
                    GeneratedAt = userData.LastUpdated,
                    Nickname = userData.Nickname ?? string.Empty
                };
            }

            // FALLBACK: Try to read from referral.pcdata
            if (File.Exists(_storageFilePath))
            {
                // A null result or an empty Code falls through to the legacy JSON file.
                var pcdtReferral = await _rootPcdtFileService.ReadAsync<ReferralCode>(
                    _storageFilePath,
                    5);

                if (pcdtReferral != null && !string.IsNullOrEmpty(pcdtReferral.Code))
                {
                    _logger.LogInformation(
                        "Loaded existing referral code from referral.pcdata: {Code}",
                        pcdtReferral.Code);
                    return pcdtReferral;
                }
            }

            // FALLBACK 2: Try legacy JSON file if exists
            if (File.Exists(_legacyStorageFilePath))
            {
                var json = await File.ReadAllTextAsync(_legacyStorageFilePath);
                var existingCode = JsonSerializer.Deserialize<ReferralCode>(json);
                // The code is saved to the new file before the legacy one is deleted, so a failed
                // save throws with referral.json still in place.
                if (existingCode != null && !string.IsNullOrEmpty(existingCode.Code))
                {
                    _logger.LogInformation("Loaded existing referral code from referral.json: {Code}", existingCode.Code);
                    // Save to new location
                    await SaveReferralCodeAsync(existingCode);
                    // Delete legacy file
                    File.Delete(_legacyStorageFilePath);
                    return existingCode;
                }
            }

            // Generate machine GUID
            var machineGuid = GetMachineGuid();
            
            // Create hash from GUID
            var hashCode = GenerateHashCode(machineGuid);
            
            // A new code is the first 16 hex characters of the SHA-256 of the machine id, so the
            // same id yields the same code even if every store is lost.
            var referralCode = new ReferralCode
            {
                Code = hashCode,
                MachineGuid = machineGuid,
                GeneratedAt = DateTime.UtcNow,
                Nickname = string.Empty
            };
            
            await SaveReferralCodeAsync(referralCode);
            _logger.LogInformation("Generated new referral code: {Code}", referralCode.Code);
            
            return referralCode;
        }
        catch (Exception ex)
        {
            // Any failure, including unreadable JSON or a failed migration, is logged and
            // rethrown, so callers see the original exception.
            _logger.LogError(ex, "Error getting or creating referral code");
            throw;
        }
    }

    /// <summary>
    /// Updates the nickname associated with the referral code
    /// </summary>
    public async Task UpdateNicknameAsync(string nickname)
    {
        try
        {
            // The code is loaded or created first, so setting a nickname on a fresh machine also
            // creates and saves the code.
            var referralCode = await GetOrCreateReferralCodeAsync();
            referralCode.Nickname = nickname;
            // The local save comes before the backend call. SendReferralToAzureAsync catches its
            // own errors, so only a failed load or save makes this method throw.
            await SaveReferralCodeAsync(referralCode);
            
            // Send to Azure backend (optional - non-critical)
            await SendReferralToAzureAsync(referralCode.Code, nickname);
            
            _logger.LogInformation("Updated nickname to: {Nickname}", nickname);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating nickname");
            throw;
        }
    }

    /// <summary>
    /// Generates a referral link for a specific social media platform
    /// </summary>
    public ReferralLink GenerateReferralLink(string referralCode, SocialMedia socialMedia)
    {
        // Example: with landing page L, code 1A2B and media code tw, the URL is L?ref=1A2B&src=tw,
        // with the values inserted as given.
        var mediaCode = socialMedia.GetCode();
        var landingPage = GetReferralLandingPageUrl();
        var url = $"{landingPage}?ref={referralCode}&src={mediaCode}";
        
        return new ReferralLink
        {
            ReferralCode = referralCode,
            MediaCode = mediaCode,
            SocialMedia = socialMedia,
            Url = url,
            GeneratedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Generates social media share URLs for all platforms
    /// </summary>
    public Dictionary<string, string> GenerateSocialShareUrls(string referralCode, string message = null, string language = null, string platform = "All")
    {
        // Only the landing page is resolved here. Message, language and platform pass unchanged to
        // the share URL generator, whose dictionary is returned as is.
        var referralUrl = GetReferralLandingPageUrl();
        return _socialShareUrlGenerator.GenerateReferralUrls(referralCode, message, language, referralUrl, platform);
    }

    /// <summary>
    /// Retrieves the machine GUID from Windows Registry or generates fallback
    /// </summary>
    public string GetMachineGuid()
    {
        // Tries the registry, then WMI, then a name-based string. Each source that fails is logged
        // as a warning and the next one is tried.
        try
        {
            // Try to get from registry (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid)
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (key != null)
                {
                    // A value that is not a string, or is blank, falls through to WMI.
                    var guid = key.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrWhiteSpace(guid))
                    {
                        return guid;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading MachineGuid from registry");
        }

        // Fallback: Try WMI
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
            using (var collection = searcher.Get())
            {
                foreach (var mo in collection)
                {
                    var uuid = mo["UUID"]?.ToString();
                    // The first non-empty UUID that is not all F digits is returned. If none
                    // qualifies, the loop ends and the name fallback is used.
                    if (!string.IsNullOrEmpty(uuid) && uuid != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                    {
                        return uuid;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading UUID from WMI");
        }

        // Last resort: Generate fallback based on machine and user name
        var fallback = $"{Environment.MachineName}-{Environment.UserName}";
        _logger.LogWarning("Could not retrieve machine GUID, using fallback: {Fallback}", fallback);
        return fallback;
    }

    /// <summary>
    /// Generates a short hash code from the machine GUID
    /// </summary>
    public string GenerateHashCode(string machineGuid)
    {
        // Hashes the UTF-8 bytes and keeps the first 8 of SHA-256's 32 bytes, each written as two
        // uppercase hex digits, for 16 characters; a byte 0x0A becomes 0A. A null machineGuid
        // throws from GetBytes.
        using (var sha256 = SHA256.Create())
        {
            var bytes = Encoding.UTF8.GetBytes(machineGuid);
            var hash = sha256.ComputeHash(bytes);
            
            // Take first 8 bytes and convert to hex
            var hashBytes = hash.Take(8).ToArray();
            var sb = new StringBuilder();
            foreach (var b in hashBytes)
            {
                sb.Append(b.ToString("X2"));
            }
            
            return sb.ToString();
        }
    }

    /// <summary>
    /// Sends referral code and nickname to Azure backend
    /// </summary>
    public async Task SendReferralToAzureAsync(string referralCode, string nickname)
    {
        try
        {
            // The payload, including a fresh GetMachineGuid call, is built before the endpoint
            // check, so those lookups run even when the sync is skipped.
            var content = new StringContent(
                JsonSerializer.Serialize(new 
                { 
                    code = referralCode,
                    nickname = nickname,
                    machineGuid = GetMachineGuid(),
                    timestamp = DateTime.UtcNow
                }),
                Encoding.UTF8,
                "application/json");

            var endpoint = GetReferralTrackingUrl();
            // A null endpoint from GetReferralTrackingUrl means the method returns without sending
            // anything.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                _logger.LogWarning("Referral tracking endpoint is not configured. Skipping sync to Azure.");
                return;
            }

            var response = await _httpClient.PostAsync(endpoint, content);
            // A non-success status throws here and is caught below along with every other failure,
            // so callers never get an exception from this method.
            response.EnsureSuccessStatusCode();

            _logger.LogInformation("Successfully sent referral to Azure: {Code}", referralCode);
        }
        catch (Exception ex)
        {
            // Log as warning instead of error - backend registration is optional
            _logger.LogWarning(ex, "Failed to send referral to Azure (non-critical)");
            // Non-critical error - don't throw
        }
    }

    /// <summary>
    /// Registers the referral with backend using user authentication
    /// </summary>
    public async Task RegisterReferralAsync(string email, string nickname, string? referrerCode = null)
    {
        try
        {
            // Get JWT token from user.pcdata
            var userData = await _userDataService.LoadUserDataAsync();
            // A missing user record or token throws InvalidOperationException, which the catch
            // below logs and rethrows.
            if (userData == null || string.IsNullOrEmpty(userData.Token))
            {
                throw new InvalidOperationException("User not authenticated. JWT token not found in user.snapstats.");
            }

            // Example: a 30-character token logs its first 20 characters plus "...", while a
            // 12-character token is logged whole.
            var tokenPreview = userData.Token.Length > 20 
                ? userData.Token.Substring(0, 20) + "..." 
                : userData.Token;
            _logger.LogInformation("Using JWT token: {TokenPreview} (length: {Length})", 
                tokenPreview, userData.Token.Length);

            // A non-empty configured registration URL is used; otherwise the fixed fallback
            // address is used.
            var registrationUrl = !string.IsNullOrEmpty(_apiEndpoints.ReferralRegistration.Value) 
                ? _apiEndpoints.ReferralRegistration.Value 
                : "https://api.photo-app.example/referral/register"; // Fallback only
            _logger.LogInformation("Registering referral at URL: {Url}", registrationUrl);

            // Get machine GUID for tracking
            var machineGuid = GetMachineGuid();

            var content = new StringContent(
                JsonSerializer.Serialize(new 
                { 
                    email = email,
                    nickname = nickname,
                    referrerCode = referrerCode,
                    machineGuid = machineGuid
                }),
                Encoding.UTF8,
                "application/json");

            // Add Authorization header with JWT Bearer token
            var request = new HttpRequestMessage(HttpMethod.Post, registrationUrl)
            {
                Content = content
            };
            // The stored token goes in an Authorization header on this request only, leaving the
            // HttpClient's default headers untouched.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userData.Token);

            var response = await _httpClient.SendAsync(request);
            
            // On failure, the error body is read and folded into the exception message, e.g.
            // BadRequest followed by " - " and the body text, or only the status name when the
            // body is blank.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("Failed to register referral. URL: {Url}, Status: {StatusCode}, Error: {Error}", 
                    registrationUrl, response.StatusCode, errorContent);

                var failureDetail = string.IsNullOrWhiteSpace(errorContent)
                    ? $"{response.StatusCode}"
                    : $"{response.StatusCode} - {errorContent}";

                throw new HttpRequestException("Referral registration failed: " + failureDetail);
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            // An empty body, or a response without a token, ends the call without error and saves
            // nothing, so user data keeps its old token.
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                _logger.LogWarning("Referral registration response body was empty. Skipping token persistence.");
                return;
            }

            // Case-insensitive matching lets camelCase response fields fill the DTO's properties.
            var responseDto = JsonSerializer.Deserialize<ReferralRegistrationResponseDto>(
                responseBody,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            if (responseDto == null || string.IsNullOrWhiteSpace(responseDto.Token))
            {
                _logger.LogWarning("Referral registration response could not be deserialized or token missing.");
                return;
            }

            // The new token goes to the authentication service first, then into user data.
            _authenticationService.SaveToken(responseDto.Token);

            // User data is reloaded after the request rather than reused from above, and a missing
            // record starts as a new UserData. Each field below is overwritten from the response,
            // including with null values the response may carry.
            var updatedUserData = await _userDataService.LoadUserDataAsync() ?? new UserData();
            updatedUserData.Token = responseDto.Token;
            updatedUserData.TokenExpiration = ExtractTokenExpiration(responseDto.Token);
            updatedUserData.UserId = responseDto.UserId;
            updatedUserData.MachineGuid = responseDto.MachineGuid;
            updatedUserData.ReferralCode = responseDto.ReferralCode;
            updatedUserData.Email = responseDto.Email;
            updatedUserData.Nickname = responseDto.Nickname;
            updatedUserData.LastUpdated = DateTime.UtcNow;

            await _userDataService.SaveUserDataAsync(updatedUserData);

            _logger.LogInformation("Successfully registered referral - Email: {Email}, Nickname: {Nickname}", 
                email, nickname);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error registering referral");
            throw;
        }
    }

    /// <summary>
    /// Extracts the expiration time from a JWT token
    /// </summary>
    private static DateTime? ExtractTokenExpiration(string token)
    {
        // Returns null when the handler cannot read the token or throws. Otherwise returns
        // ValidTo, the expiry as a UTC DateTime.
        try
        {
            var handler = new JwtHandler();
            if (!handler.CanReadToken(token))
            {
                return null;
            }

            var jwt = handler.ReadJwtToken(token);
            return jwt.ValidTo;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the configured landing page if non-blank, else DefaultReferralLandingPage. Both
    /// GenerateReferralLink and GenerateSocialShareUrls build on this value.
    /// </summary>
    private string GetReferralLandingPageUrl()
    {
        if (!string.IsNullOrWhiteSpace(_apiEndpoints.ReferralLandingPage.Value))
        {
            return _apiEndpoints.ReferralLandingPage.Value;
        }

        return DefaultReferralLandingPage;
    }

    /// <summary>
    /// Unlike the landing page, there is no fallback here: a blank setting yields null, which tells
    /// SendReferralToAzureAsync to skip the post.
    /// </summary>
    private string GetReferralTrackingUrl()
    {
        if (!string.IsNullOrWhiteSpace(_apiEndpoints.ReferralTracking.Value))
        {
            return _apiEndpoints.ReferralTracking.Value;
        }

        return null;
    }

    /// <summary>
    /// Writes the whole ReferralCode to referral.pcdata with the same 5 that the read passes.
    /// Callers are first-time generation, legacy migration and nickname updates.
    /// </summary>
    private async Task SaveReferralCodeAsync(ReferralCode referralCode)
    {
        await _rootPcdtFileService.WriteAsync(
            _storageFilePath,
            5,
            referralCode);
    }
}
