/*
 * Opens a thank-you web page in the default browser once, passing the user's machine id, user id,
 * registration address and token, and records in application settings that it was opened. Each
 * prerequisite is checked in order, and a missing one logs a warning and returns without setting
 * the flag, so the attempt repeats on a later launch. Every exception is caught and logged, so
 * callers never see a failure.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PhotoOrganizer.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Options;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Service for displaying the thank-you page on first application launch.
/// </summary>
public sealed class ThankYouPageService : IThankYouPageService
{
    private IDirectoryConfigService _configService;
    private IUserDataService _userDataService;
    private Microsoft.Extensions.Options.IOptions<ApiEndpointsOptions> _apiEndpointsOptions;
    private Microsoft.Extensions.Logging.ILogger<ThankYouPageService> _logger;

    public ThankYouPageService(
        IDirectoryConfigService configService,
        IUserDataService userDataService,
        IOptions<ApiEndpointsOptions> apiEndpointsOptions,
        ILogger<ThankYouPageService> logger)
    {
        _configService = configService;
        _userDataService = userDataService;
        _apiEndpointsOptions = apiEndpointsOptions;
        _logger = logger;
    }

    /// <summary>
    /// The flag is saved only after Process.Start returns, so a failure to launch the browser
    /// leaves it unset and the page is tried again next time.
    /// </summary>
    public async Task TryOpenThankYouPageOnFirstLaunchAsync()
    {
        try
        {
            // Check if the thank-you page has already been opened
            var settings = _configService.GetApplicationSettings();
            if (settings.HasOpenedThankYouPage)
            {
                _logger.LogDebug("Thank-you page already opened previously. Skipping.");
                return;
            }

            // Use centralized timeout helper
            using var cts = TimeoutHelper.CreateShortTimeout();

            // Load user data (machineGuid, userId, and token from UserData)
            var userData = await _userDataService.LoadUserDataAsync();
            // UserId, MachineGuid, the registration address and the token are all required; only
            // the page address may fall back to a default.
            if (userData == null)
            {
                _logger.LogWarning("User data not found. Cannot open thank-you page.");
                return;
            }

            if (string.IsNullOrWhiteSpace(userData.UserId))
            {
                _logger.LogWarning("UserId not found in user data. Cannot open thank-you page.");
                return;
            }

            if (string.IsNullOrWhiteSpace(userData.MachineGuid))
            {
                _logger.LogWarning("MachineGuid not found in user data. Cannot open thank-you page.");
                return;
            }

            // Get URLs from configuration
            var registerUrl = _apiEndpointsOptions?.Value?.ReferralRegistration.Value;
            if (string.IsNullOrWhiteSpace(registerUrl))
            {
                _logger.LogWarning("ReferralRegistration URL is missing in configuration. Cannot open thank-you page.");
                return;
            }
            
            // A blank configured ThankYouPage value falls back to a built-in page address, while
            // ReferralRegistration has no default.
            var thankYouPageUrl = string.IsNullOrWhiteSpace(_apiEndpointsOptions?.Value?.ThankYouPage.Value)
                ? "https://www.selletix.example/landing/App/merci.html"
                : _apiEndpointsOptions.Value.ThankYouPage.Value;

            // Get token from UserData
            var jwtToken = userData.Token;
            if (string.IsNullOrWhiteSpace(jwtToken))
            {
                _logger.LogWarning("JWT token not found in user data. Cannot open thank-you page.");
                return;
            }

            // Build URL with parameters as specified:
            // ?machineGuid=...&userId=...&registerUrl=...#token=...
            var mergedUrl = BuildMerciUrl(thankYouPageUrl, userData.MachineGuid, userData.UserId, registerUrl, jwtToken);

            // Open URL in default browser
            var processStartInfo = new ProcessStartInfo
            {
                FileName = mergedUrl,
                UseShellExecute = true
            };
            // UseShellExecute hands the address to the operating system shell, which opens it in
            // the default browser instead of running it as an executable.
            Process.Start(processStartInfo);

            // Mark as opened
            settings.HasOpenedThankYouPage = true;
            _configService.SaveApplicationSettings(settings);

            _logger.LogInformation("Opened thank-you page for user {UserId}.", userData.UserId);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Thank-you page operation timed out (3s). Skipping.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open thank-you page on first launch.");
        }
    }


    /// <summary>
    /// Builds the thank-you page URL with query parameters and hash fragment.
    /// </summary>
    private static string BuildMerciUrl(
        string thankYouPageUrl,
        string machineGuid,
        string userId,
        string registerUrl,
        string jwtToken)
    {
        // Each value is escaped with Uri.EscapeDataString, so a registerUrl containing "?", "&" or
        // "/" stays a single parameter value; for example "a b&c" becomes "a%20b%26c".
        var queryParams = new List<string>
        {
            $"machineGuid={Uri.EscapeDataString(machineGuid)}",
            $"userId={Uri.EscapeDataString(userId)}",
            $"registerUrl={Uri.EscapeDataString(registerUrl)}"
        };

        // The base address is followed directly by "?", so it must not already carry a query of
        // its own.
        var queryString = string.Join("&", queryParams);
        // The token goes in the fragment after "#", which browsers do not send to the server as
        // part of the HTTP request.
        var tokenFragment = $"token={Uri.EscapeDataString(jwtToken)}";

        // Format: url?param1=value1&param2=value2#fragment
        return $"{thankYouPageUrl}?{queryString}#{tokenFragment}";
    }
}
