/*
 * Fetches in-app messages from a configured endpoint with a bearer token and turns the JSON into
 * AppMessage objects tagged as server messages. FetchMessagesAsync first checks the URL and the
 * token, then builds a query string with an optional since filter and the current UI language. It
 * maps 401 and 403 to Unauthorized and other failures to Unavailable. The result always pairs a
 * status with a list, and the list is empty unless the status is Ok.
 */
using PhotoCleaner.Avalonia.Models;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace PhotoCleaner.Avalonia.Services;

public class MessagesApiService : IMessagesApiService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAuthenticationService _authenticationService;
    private readonly IOptions<ApiEndpointsOptions> _apiEndpointsOptions;
    private readonly ILogger<MessagesApiService> _logger;

    public MessagesApiService(
        IHttpClientFactory httpClientFactory,
        IAuthenticationService authenticationService,
        IOptions<ApiEndpointsOptions> apiEndpointsOptions,
        ILogger<MessagesApiService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _authenticationService = authenticationService;
        _apiEndpointsOptions = apiEndpointsOptions;
        _logger = logger;
    }

    public async Task<MessagesFetchResult> FetchMessagesAsync(
        DateTime? since, CancellationToken cancellationToken = default)
    {
        var url = _apiEndpointsOptions.Value.Messages.Value;
        // A URL that still contains '{' is treated as an unfilled template and reported as
        // NotConfigured, so no request is sent.
        if (string.IsNullOrWhiteSpace(url) || url.Contains('{'))
        {
            _logger.LogWarning("Messages API URL is not configured: {Url}", url);
            return new MessagesFetchResult(MessagesFetchStatus.NotConfigured, []);
        }

        // The token is fetched outside the try, so an exception from the authentication service
        // reaches the caller instead of becoming Unavailable.
        var token = await _authenticationService.GetTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
            return new MessagesFetchResult(MessagesFetchStatus.Unauthorized, []);

        try
        {
            // The separator depends on whether a query already exists. For example,
            // ".../messages?limit=5" becomes ".../messages?limit=5&since=<escaped round-trip
            // timestamp>&lang=<code>", and without since the lang parameter takes the '?'.
            var requestUrl = since is not null
                ? $"{url}{(url.Contains('?') ? '&' : '?')}since={Uri.EscapeDataString(since.Value.ToString("o"))}"
                : url;
            // Follow the active locale so the server can return localized titles/bodies.
            requestUrl += $"{(requestUrl.Contains('?') ? '&' : '?')}lang={Uri.EscapeDataString(LocalizationManager.Instance.Language)}";

            // The empty client name selects the factory's default client configuration.
            var client = _httpClientFactory.CreateClient(string.Empty);
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await client.SendAsync(request, cancellationToken);

            // 401 and 403 both count as Unauthorized, so callers can tell an authentication
            // problem apart from an outage.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new MessagesFetchResult(MessagesFetchStatus.Unauthorized, []);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Messages fetch failed - StatusCode: {StatusCode}", (int)response.StatusCode);
                return new MessagesFetchResult(MessagesFetchStatus.Unavailable, []);
            }

            var dto = await response.Content.ReadFromJsonAsync<OnlineMessagesResponseDto>(cancellationToken);
            // A null body or null message list gives an empty Ok result. Entries whose trimmed
            // title is empty are dropped after mapping.
            var messages = (dto?.Messages ?? [])
                .Select(Map)
                .Where(m => m.Title.Length > 0)
                .ToList();

            return new MessagesFetchResult(MessagesFetchStatus.Ok, messages);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Messages fetch failed");
            return new MessagesFetchResult(MessagesFetchStatus.Unavailable, []);
        }
    }

    /// <summary>
    /// A missing id gets a fresh 32-hex-digit GUID, so such messages get a new id on every fetch.
    /// RoundtripKind keeps the kind written in the string, so a trailing Z parses as UTC. An
    /// unparseable date falls back to the current UTC time.
    /// </summary>
    private static AppMessage Map(OnlineMessageDto dto)
    {
        var parsed = DateTime.TryParse(dto.CreatedUtc, null, DateTimeStyles.RoundtripKind, out var created);

        return new AppMessage
        {
            Id = string.IsNullOrWhiteSpace(dto.Id) ? Guid.NewGuid().ToString("N") : dto.Id,
            Source = MessageSource.Online,
            Kind = ParseKind(dto.Kind),
            Title = dto.Title?.Trim() ?? string.Empty,
            Body = dto.Body?.Trim() ?? string.Empty,
            CreatedUtc = parsed ? created : DateTime.UtcNow,
            ActionUrl = dto.ActionUrl
        };
    }

    /// <summary>
    /// Matching ignores case, so "SYNC" maps to Sync; null or unknown kinds map to Generic.
    /// </summary>
    private static MessageKind ParseKind(string? kind) => kind?.ToLowerInvariant() switch
    {
        "library" => MessageKind.Library,
        "sync" => MessageKind.Sync,
        "device" => MessageKind.Device,
        "update" => MessageKind.Update,
        "organize" => MessageKind.Organize,
        "trial" => MessageKind.Trial,
        "import" => MessageKind.Import,
        _ => MessageKind.Generic
    };
}
