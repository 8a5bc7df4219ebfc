/*
 * Sends JSON requests over HTTP and returns the deserialized response, attaching a bearer token
 * from the authentication service to each request. Each public verb builds its request through
 * CreateAuthenticatedRequest and sends it on the one shared HttpClient. It throws on a non-success
 * status, then reads the body as text and deserializes it with case-insensitive property matching.
 * The token is fetched anew for every request, so a token saved or cleared between calls takes
 * effect on the next one.
 */
using PhotoOrganizer.Core.Interfaces;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Client HTTP avec gestion automatique de l'authentification JWT
/// </summary>
public class ApiHttpClient
{
    private readonly IAuthenticationService _authenticationService;
    private readonly HttpClient _httpClient;

    public ApiHttpClient(IAuthenticationService authenticationService, HttpMessageHandler? handler = null)
    {
        _authenticationService = authenticationService;
        // A caller may supply the message handler that requests pass through; without one a
        // default HttpClient is created. The client lives as long as this object and serves every
        // call.
        _httpClient = handler != null ? new HttpClient(handler) : new HttpClient();
        // HttpClient cancels a request that runs past 30 seconds, and the caller sees a
        // TaskCanceledException.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Effectue une requête GET avec authentification
    /// </summary>
    public async Task<TResponse> GetAsync<TResponse>(string url, CancellationToken cancellationToken = default)
    {
        var request = CreateAuthenticatedRequest(HttpMethod.Get, url);
        var response = await _httpClient.SendAsync(request, cancellationToken);

        // A non-2xx status throws HttpRequestException here, before the body is read, so a caller
        // never gets a deserialized error body.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // Names match regardless of case, so a JSON "userId" fills a UserId property. A body of
        // literal null yields null despite the null-forgiving operator, and malformed JSON throws
        // JsonException.
        return JsonSerializer.Deserialize<TResponse>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        })!;
    }

    /// <summary>
    /// Effectue une requête POST avec authentification
    /// </summary>
    public async Task<TResponse> PostAsync<TRequest, TResponse>(string url, TRequest data, CancellationToken cancellationToken = default)
    {
        var request = CreateAuthenticatedRequest(HttpMethod.Post, url);
        // The body uses default serializer options, so property names keep their C# casing: UserId
        // is sent as "UserId", unlike the case-insensitive read of the response.
        request.Content = new StringContent(
            JsonSerializer.Serialize(data),
            Encoding.UTF8,
            "application/json"
        );

        var response = await _httpClient.SendAsync(request, cancellationToken);

        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<TResponse>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        })!;
    }

    /// <summary>
    /// Effectue une requête PUT avec authentification
    /// </summary>
    public async Task<TResponse> PutAsync<TRequest, TResponse>(string url, TRequest data, CancellationToken cancellationToken = default)
    {
        var request = CreateAuthenticatedRequest(HttpMethod.Put, url);
        request.Content = new StringContent(
            JsonSerializer.Serialize(data),
            Encoding.UTF8,
            "application/json"
        );

        var response = await _httpClient.SendAsync(request, cancellationToken);

        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<TResponse>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        })!;
    }

    /// <summary>
    /// Crée une requête HTTP avec le token d'authentification
    /// </summary>
    private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);

        // GetToken blocks until the stored user data has loaded. It returns null once the token is
        // within a minute of expiry, so an expired token is never sent.
        var token = _authenticationService.GetToken();
        // With no valid token the request is still sent, without an Authorization header; a
        // rejecting reply such as 401 then throws at EnsureSuccessStatusCode.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }
}
