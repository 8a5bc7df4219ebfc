/*
 * The start's gates in the container App builds: the terms gate asks again only for a newer terms
 * version, and the engagement call, answered as the API stand-in (stubs/ApiStandIn) answers,
 * stores its token and gives the free tier. EngagementApiService makes its own HttpClient and the
 * tests project does not reference the stand-in, so a loopback HttpListener gives the stand-in's
 * answers: the terms versions map and {token,userId,machineGuid,referralCode,isNewUser} with an
 * unsigned token whose only tier claim is "free".
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Options;
using PhotoOrganizer.Core.Services;

namespace Selletix.Tests.App;

public sealed class StartGateTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _base;
    private string _termsVersion = "2025-01-01";
    private readonly List<string> _engagementAuth = new();
    private string? _issued;

    public StartGateTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_base);
        _server.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); } catch { return; }
            var request = context.Request;
            object answer;
            if (request.Url!.AbsolutePath == "/legal/version.json")
                answer = new { terms = _termsVersion, privacy = "2025-01-01" };
            else
            {
                var auth = request.Headers["X-App-Attestation"] is not null ? "attestation"
                    : request.Headers["Authorization"]?.StartsWith("Bearer ") == true ? "bearer" : null;
                _engagementAuth.Add(auth ?? "none");
                var body = JsonDocument.Parse(request.InputStream).RootElement;
                var now = DateTime.UtcNow;
                _issued = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                    claims: [new Claim("sub", "u-test"), new Claim("tier", "free")], notBefore: now, expires: now.AddDays(7)));
                answer = new
                {
                    token = _issued, userId = "u-test", referralCode = "ABCD1234",
                    machineGuid = body.GetProperty("machineGuid").GetString() is { Length: > 0 } g ? g : Guid.NewGuid().ToString(),
                    isNewUser = _engagementAuth.Count == 1,
                };
            }
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>App's container over CoreHost's fresh data folder, its two endpoints on the listener.</summary>
    private ServiceProvider BuildApp()
    {
        var services = new ServiceCollection();
        PhotoCleaner.Avalonia.App.ConfigureServices(services);
        services.PostConfigure<ApiEndpointsOptions>(o =>
        {
            o.EngagementApi = _base + "api/engagement";
            o.LegalVersions = _base + "legal/version.json";
        });
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Terms_gate_prompts_on_first_start_and_again_only_for_a_newer_version()
    {
        using var host = new CoreHost();
        using var sp = BuildApp();
        var terms = sp.GetRequiredService<ITermsOfServiceService>();

        var version = await terms.GetCurrentTermsVersionAsync();
        Assert.Equal("2025-01-01", version);
        Assert.True(terms.IsAcceptanceRequired(version));
        terms.AcceptTerms(version!);
        Assert.False(terms.IsAcceptanceRequired(await terms.GetCurrentTermsVersionAsync()));

        _termsVersion = "2025-06-01";
        var newer = await terms.GetCurrentTermsVersionAsync();
        Assert.Equal("2025-06-01", newer);
        Assert.True(terms.IsAcceptanceRequired(newer));
    }

    [Fact]
    public async Task Engagement_call_stores_the_token_and_gives_the_free_tier()
    {
        using var host = new CoreHost();
        using var sp = BuildApp();
        var engagement = sp.GetRequiredService<IEngagementApiService>();

        await engagement.CallEngagementApiAsync();
        var token = _issued;
        Assert.NotNull(token);
        Assert.Equal(token, sp.GetRequiredService<IAuthenticationService>().GetToken());
        var user = await sp.GetRequiredService<IUserDataService>().LoadUserDataAsync();
        Assert.Equal((token, "u-test", "ABCD1234"), (user!.Token, user.UserId, user.ReferralCode));

        var entitlement = sp.GetRequiredService<IEntitlementService>().Current;
        Assert.Equal(ProductTier.Free, entitlement.Tier);
        Assert.Null(entitlement.LicenseId);
        Assert.Empty(entitlement.Features);
        Assert.NotNull(entitlement.ExpiresUtc); // read from the token, not the no-token default

        // The next call identifies itself with the stored token instead of the attestation.
        await engagement.CallEngagementApiAsync();
        Assert.Equal(["attestation", "bearer"], _engagementAuth);
    }

    public void Dispose() => _server.Close();
}
