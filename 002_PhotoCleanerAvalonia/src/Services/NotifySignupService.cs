/*
 * Posts an e-mail sign-up for release notices, as JSON, to a configured endpoint. NotifyAsync
 * builds the payload with a trimmed e-mail and a normalized OS name and reports success as a plain
 * bool. A missing URL, a non-success status and any exception during the request all give false
 * and are logged.
 */
using PhotoOrganizer.Core.Options;
using PhotoCleaner.Shared.Dtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;

namespace PhotoCleaner.Avalonia.Services;

public class NotifySignupService : INotifySignupService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<ApiEndpointsOptions> _apiEndpointsOptions;
    private readonly ILogger<NotifySignupService> _logger;

    public NotifySignupService(
        IHttpClientFactory httpClientFactory,
        IOptions<ApiEndpointsOptions> apiEndpointsOptions,
        ILogger<NotifySignupService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _apiEndpointsOptions = apiEndpointsOptions;
        _logger = logger;
    }

    /// <summary>
    /// Returns true only for a success status code. The payload carries the trimmed e-mail, while
    /// the logs record the e-mail as passed in.
    /// </summary>
    public async Task<bool> NotifyAsync(
        string email,
        string language,
        string? os = null,
        string? app = null,
        CancellationToken cancellationToken = default)
    {
        var notifyUrl = _apiEndpointsOptions.Value.NotifySignup.Value;
        if (string.IsNullOrWhiteSpace(notifyUrl))
        {
            _logger.LogWarning("Notify signup URL is missing in configuration");
            return false;
        }

        try
        {
            var client = _httpClientFactory.CreateClient(string.Empty);
            var payload = new NotifySignupRequestDto
            {
                Email = email.Trim(),
                Language = language,
                Os = NormalizeOs(os),
                App = app
            };

            var response = await client.PostAsJsonAsync(notifyUrl, payload, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation(
                    "Notify signup submission accepted - Email: {Email}, App: {App}, Os: {Os}",
                    email, payload.App, payload.Os);
                return true;
            }

            _logger.LogWarning(
                "Notify signup submission failed - Email: {Email}, StatusCode: {StatusCode}",
                email, (int)response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Notify signup submission failed - Email: {Email}", email);
            return false;
        }
    }

    /// <summary>
    /// The value is trimmed and lower-cased first. Blank gives null; "mac", "osx" and "macos" give
    /// "macos"; "win" gives "windows"; anything else passes through lower-cased. For example, " OSX
    /// " becomes "macos", and null stays null.
    /// </summary>
    private static string? NormalizeOs(string? os) => os?.Trim().ToLowerInvariant() switch
    {
        "" => null,
        "mac" or "osx" or "macos" => "macos",
        "win" => "windows",
        _ => os?.Trim().ToLowerInvariant()
    };
}
