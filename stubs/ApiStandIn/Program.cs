/*
 * Stand-in for the program's server, for local runs only. A minimal API on http://localhost:5088
 * (another address with --urls) answering the calls the program makes, each answer computed from
 * the request; the program reaches it through the ApiEndpoints of its embedded appsettings.json.
 * State (machines seen, notices, sign-ups) lives in memory and every call is logged to the console.
 * The licence route always refuses; the engagement token always gives the free tier.
 *
 *   --terms-version yyyy-MM-dd   terms date served by LegalVersions (or env STANDIN_TERMS_VERSION),
 *                                so that a new version of the terms can be tried
 *   --agent-version x.y.z        latest agent version served by the agent feed (default 1.0.0)
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using ApiStandIn;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://localhost:5088");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var termsVersion = builder.Configuration["terms-version"]
                   ?? Environment.GetEnvironmentVariable("STANDIN_TERMS_VERSION") ?? "2025-01-01";
// The program keeps only dates it can parse and takes the greatest by ordinal comparison.
if (!DateTime.TryParseExact(termsVersion, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
{
    Console.Error.WriteLine($"--terms-version must be a yyyy-MM-dd date, not '{termsVersion}'.");
    return 2;
}
var agentVersion = builder.Configuration["agent-version"] ?? "1.0.0";
var store = new Store(DateTimeOffset.UtcNow);

var app = builder.Build();

// One console line per call: method, path and query, how the caller identified itself, status.
app.Use(async (context, next) =>
{
    await next();
    var request = context.Request;
    var auth = request.Headers.ContainsKey("X-App-Attestation") ? "attestation"
        : Store.Bearer(request) is not null ? "bearer" : "-";
    Log($"{request.Method} {request.Path}{request.QueryString} [{auth}] -> {context.Response.StatusCode}");
});

app.MapGet("/legal/version.json", () => Results.Json(new Dictionary<string, string>
{
    ["terms"] = termsVersion,
    ["privacy"] = "2025-01-01",
}));

app.MapPost("/api/engagement", async (HttpRequest request) =>
{
    // The attestation header (first contact) or a bearer token this stand-in issued earlier.
    var attestation = request.Headers["X-App-Attestation"].ToString();
    var bearer = Store.Bearer(request);
    var caller = UnsignedJwt.Read(string.IsNullOrEmpty(attestation) ? bearer : attestation);
    if (caller is not { } claims || UnsignedJwt.IsExpired(claims))
        return Results.Json(new { error = "unauthorized" }, statusCode: 401);

    JsonElement body;
    try { body = await request.ReadFromJsonAsync<JsonElement>(); }
    catch (JsonException) { return Results.Json(new { error = "invalid_body" }, statusCode: 400); }
    var machineId = UnsignedJwt.Field(body, "machineId") ?? UnsignedJwt.Field(claims, "machineId");
    if (string.IsNullOrWhiteSpace(machineId))
        return Results.Json(new { error = "missing_machine_id" }, statusCode: 400);

    var userIdFromToken = bearer is null ? null : UnsignedJwt.Field(claims, "sub");
    var (machine, isNew) = store.SeeMachine(machineId, UnsignedJwt.Field(body, "machineGuid"), userIdFromToken);
    Log($"  engagement: machine {machineId[..Math.Min(12, machineId.Length)]}… user {machine.UserId} " +
        $"{(isNew ? "NEW" : $"seen {machine.Calls}x")}, version {UnsignedJwt.Field(body, "version")}, " +
        $"os {UnsignedJwt.Field(body, "os")}, photos {UnsignedJwt.Field(body, "totalPhotos")}, " +
        $"gate hits {(body.TryGetProperty("featureGateHits", out var hits) && hits.ValueKind == JsonValueKind.Array ? hits.GetArrayLength() : 0)}");

    return Results.Json(new
    {
        token = store.FreeTierToken(machine, machineId),
        userId = machine.UserId,
        machineGuid = machine.MachineGuid,
        referralCode = machine.ReferralCode,
        isNewUser = isNew,
    });
});

app.MapGet("/api/messages", (HttpRequest request, string? since, string? lang) =>
{
    if (!Store.HasValidBearer(request)) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    DateTime? sinceUtc = DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var s)
        ? s.ToUniversalTime() : null;
    return Results.Json(new
    {
        messages = store.Notices(sinceUtc, lang),
        serverTimeUtc = DateTime.UtcNow.ToString("o"),
    });
});

// Not called by the program: adds a notice, so that a new one can be fetched (since filter).
app.MapPost("/api/messages", async (HttpRequest request) =>
{
    var body = await request.ReadFromJsonAsync<JsonElement>();
    var title = UnsignedJwt.Field(body, "title");
    if (string.IsNullOrWhiteSpace(title)) return Results.Json(new { error = "missing_title" }, statusCode: 400);
    return Results.Json(store.AddNotice(UnsignedJwt.Field(body, "kind"), title, UnsignedJwt.Field(body, "body") ?? ""), statusCode: 201);
});

app.MapGet("/api/offers", (HttpRequest request, string? lang) =>
    Store.HasValidBearer(request)
        ? Results.Json(new { offers = Store.Offers(lang, DateTimeOffset.UtcNow) })
        : Results.Json(new { error = "unauthorized" }, statusCode: 401));

// The licence stand-in always refuses: no key is ever accepted.
app.MapPost("/api/license/activate", async (HttpRequest request) =>
{
    if (!Store.HasValidBearer(request)) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    string? key = null;
    try { key = UnsignedJwt.Field(await request.ReadFromJsonAsync<JsonElement>(), "licenseKey"); }
    catch (JsonException) { }
    var wellFormed = key is not null && System.Text.RegularExpressions.Regex.IsMatch(key, "^PIX(-[A-Z0-9]{5}){4}$");
    Log($"  licence activation refused: {(wellFormed ? "license_not_found" : "invalid_license_key")}");
    return wellFormed
        ? Results.Json(new { error = "license_not_found" }, statusCode: 404)
        : Results.Json(new { error = "invalid_license_key" }, statusCode: 400);
});

app.MapPost("/api/notify", async (HttpRequest request) =>
{
    JsonElement body;
    try { body = await request.ReadFromJsonAsync<JsonElement>(); }
    catch (JsonException) { return Results.Json(new { error = "invalid_body" }, statusCode: 400); }
    var email = UnsignedJwt.Field(body, "email")?.Trim();
    if (email is null || !email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
        return Results.Json(new { error = "invalid_email" }, statusCode: 400);
    var count = store.AddSignup(email);
    Log($"  notify sign-up #{count}: {email} (language {UnsignedJwt.Field(body, "language")}, " +
        $"os {UnsignedJwt.Field(body, "os")}, app {UnsignedJwt.Field(body, "app")})");
    return Results.Json(new { status = "subscribed" });
});

app.MapGet("/agent/latest.json", () => Results.Json(new { version = agentVersion }));

// Browser pages: each says it is the stand-in's and shows what the program sent.
MapPage("/terms.html", "Terms of service", $"Terms version {termsVersion}. These terms are the stand-in's placeholder.");
MapPage("/contact.html", "Contact support", "Support is not reachable from the stand-in.");
MapPage("/products/buy.html", "Purchase", "Nothing can be bought here: the stand-in has no paid path and its licence route refuses every key.");
MapPage("/products/index.html", "Products", "Nothing can be bought here: the stand-in has no paid path.");
MapPage("/agent/download.html", "Agent download", $"Latest agent version {agentVersion}; the stand-in has no installer to download.");
MapPage("/thanks.html", "Thank you", "First-start page of the program.");
MapPage("/index.html", "Download", "Landing page of shared links.");

Log($"API stand-in (not the real server): terms version {termsVersion}, agent version {agentVersion}.");
app.Run();
return 0;

void MapPage(string path, string title, string text) => app.MapGet(path, (HttpRequest request) =>
{
    var query = string.Join("", request.Query.Select(q =>
        $"<li><code>{WebUtility.HtmlEncode(q.Key)}</code> = {WebUtility.HtmlEncode(q.Value.ToString())}</li>"));
    var html = $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title} (stand-in)</title></head><body>" +
               $"<h1>{title}</h1><p><em>Local stand-in for the program's server.</em></p><p>{WebUtility.HtmlEncode(text)}</p>" +
               (query.Length > 0 ? $"<p>Sent by the program:</p><ul>{query}</ul>" : "") + "</body></html>";
    return Results.Content(html, "text/html; charset=utf-8");
});

static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
