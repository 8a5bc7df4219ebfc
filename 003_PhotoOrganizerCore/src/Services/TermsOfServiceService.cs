/*
 * Decides whether the user must accept the terms of service by comparing the version stored in
 * application settings with the newest terms version listed in an online JSON document. It records
 * acceptance back into those settings and builds the terms page address with a language parameter.
 * Network and parse errors only yield a null version, which IsAcceptanceRequired treats as no new
 * version.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PhotoOrganizer.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Options;

namespace PhotoOrganizer.Core.Services;

public sealed class TermsOfServiceService : ITermsOfServiceService
{
    public const string DefaultTermsUrl = "https://www.selletix.example/terms.html";
    public const string DefaultLegalVersionsUrl = "https://www.selletix.example/legal/version.json";

    private const string TermsDocumentId = "terms";

    private readonly IDirectoryConfigService _configService;
    private readonly IOptions<ApiEndpointsOptions> _apiEndpointsOptions;
    private readonly IAppVersionService _appVersionService;
    private readonly HttpClient _httpClient;
    private readonly ILogger<TermsOfServiceService> _logger;

    public TermsOfServiceService(
        IDirectoryConfigService configService,
        IOptions<ApiEndpointsOptions> apiEndpointsOptions,
        IAppVersionService appVersionService,
        HttpClient httpClient,
        ILogger<TermsOfServiceService> logger)
    {
        _configService = configService;
        _apiEndpointsOptions = apiEndpointsOptions;
        _appVersionService = appVersionService;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// True only when settings exist and the flag is set; missing settings count as not accepted.
    /// </summary>
    public bool HasAcceptedTerms => _configService.GetApplicationSettings()?.HasAcceptedTermsOfService == true;

    public string TermsUrl
    {
        get
        {
            var url = _apiEndpointsOptions?.Value?.TermsOfService.Value;
            var baseUrl = string.IsNullOrWhiteSpace(url) ? DefaultTermsUrl : url;
            // Any UiLanguage other than "fr", including missing settings, gives "en".
            var uiLang = _configService.GetApplicationSettings()?.UiLanguage == "fr" ? "fr" : "en";
            // Example: a base with no query gets "?lang=en" appended, while one that already has
            // "?x=1" gets "&lang=en".
            var separator = baseUrl.Contains('?') ? "&" : "?";
            return $"{baseUrl}{separator}lang={uiLang}";
        }
    }

    public async Task<string?> GetCurrentTermsVersionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var url = _apiEndpointsOptions?.Value?.LegalVersions.Value;
            if (string.IsNullOrWhiteSpace(url))
            {
                url = DefaultLegalVersionsUrl;
            }

            // The request is cancelled by the caller's token or by the short timeout, whichever
            // comes first.
            using var timeoutCts = TimeoutHelper.CreateShortTimeout();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            var json = await _httpClient.GetStringAsync(url, linkedCts.Token).ConfigureAwait(false);
            // Expects a flat JSON object mapping document id to version string; any other shape
            // throws and is handled by the catch below.
            var versions = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (versions is null)
            {
                return null;
            }

            string? current = null;
            foreach (var (docId, dateStr) in versions)
            {
                // Only the "terms" entry and entries starting with "terms." count, and only when
                // their value parses as a date in the invariant culture; the parsed value itself
                // is discarded.
                if ((docId.Equals(TermsDocumentId, StringComparison.OrdinalIgnoreCase)
                     || docId.StartsWith("terms.", StringComparison.OrdinalIgnoreCase))
                    && DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out _))
                {
                    // The newest entry is chosen by ordinal string comparison, which follows
                    // chronological order only for fixed-width, year-first values.
                    if (current is null || string.CompareOrdinal(dateStr, current) > 0)
                    {
                        current = dateStr;
                    }
                }
            }

            return current;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not fetch the current Terms of Service version.");
            return null;
        }
    }

    /// <summary>
    /// If the terms were never accepted, acceptance is required whatever the version. Once
    /// accepted, an unknown current version, such as after a failed fetch, never forces a new
    /// prompt; otherwise any exact string difference from the stored version does.
    /// </summary>
    public bool IsAcceptanceRequired(string? currentTermsVersion)
    {
        var settings = _configService.GetApplicationSettings();
        if (settings?.HasAcceptedTermsOfService != true)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(currentTermsVersion))
        {
            return false;
        }

        return settings.TermsOfServiceAcceptedVersion != currentTermsVersion;
    }

    /// <summary>
    /// Missing settings only log a warning. Accepting the version already stored does nothing, so
    /// the acceptance time and app version keep their first values; a different version overwrites
    /// all four fields and saves them.
    /// </summary>
    public void AcceptTerms(string termsVersion)
    {
        var settings = _configService.GetApplicationSettings();
        if (settings is null)
        {
            _logger.LogWarning("Cannot record Terms of Service acceptance: application settings are unavailable.");
            return;
        }

        if (settings.HasAcceptedTermsOfService && settings.TermsOfServiceAcceptedVersion == termsVersion)
        {
            return;
        }

        settings.HasAcceptedTermsOfService = true;
        settings.TermsOfServiceAcceptedUtc = DateTime.UtcNow;
        settings.TermsOfServiceAcceptedAppVersion = _appVersionService.GetSemanticVersion();
        settings.TermsOfServiceAcceptedVersion = termsVersion;
        _configService.SaveApplicationSettings(settings);
        _logger.LogInformation("Terms of Service accepted (version {TermsVersion}, app version {AppVersion}) and persisted to configuration.",
            termsVersion, settings.TermsOfServiceAcceptedAppVersion);
    }
}
