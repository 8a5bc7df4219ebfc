/*
 * Reads the latest agent version from the AgentFeed endpoint. The feed may answer with the bare
 * version as plain text ("3.6.0") or with a JSON object carrying it in a "version" field
 * ({"version":"3.6.0", ...}); a body starting with '{' is read as JSON, anything else as text (its
 * first line). A missing URL, an HTTP error or a body without a version throws, which the agent
 * page logs.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using PhotoOrganizer.Core.Options;

namespace PhotoCleaner.Avalonia.Services;

public sealed class AgentInstallInfoService : IAgentInstallInfoService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<ApiEndpointsOptions> _apiEndpointsOptions;

    public AgentInstallInfoService(IHttpClientFactory httpClientFactory, IOptions<ApiEndpointsOptions> apiEndpointsOptions)
    {
        _httpClientFactory = httpClientFactory;
        _apiEndpointsOptions = apiEndpointsOptions;
    }

    public async Task<string> GetLatestAvailableVersionAsync()
    {
        var feedUrl = _apiEndpointsOptions.Value.AgentFeed.Value;
        if (string.IsNullOrWhiteSpace(feedUrl))
            throw new InvalidOperationException("The agent feed URL is not configured.");

        using var response = await _httpClientFactory.CreateClient().GetAsync(feedUrl).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();

        string? version;
        if (body.StartsWith('{'))
        {
            using var json = JsonDocument.Parse(body);
            version = json.RootElement.EnumerateObject()
                .FirstOrDefault(p => p.Name.Equals("version", StringComparison.OrdinalIgnoreCase))
                .Value is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
        }
        else
        {
            version = body.Split('\n', 2)[0].Trim();
        }

        return string.IsNullOrWhiteSpace(version)
            ? throw new InvalidDataException("The agent feed gave no version.")
            : version.Trim();
    }
}
