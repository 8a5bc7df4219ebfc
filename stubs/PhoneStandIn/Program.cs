/*
 * Stand-in for the phone app, which is not in this code. It takes the QR payload text the desktop
 * shows (BuildQrPayload), pairs (asking on stdin for the 4-digit code the desktop shows), picks or
 * creates a library and uploads the photos and videos of a folder with their thumbnails, each
 * request signed as RequestSignature checks. It references PhotoCleaner.Desktop for RequestSignature
 * and the DTOs instead of copying them. It connects to 127.0.0.1 and the payload's port only, never
 * to the LAN host named in the payload.
 *
 * usage: PhoneStandIn <payload json | file holding it> <folder> [--library <name|id>]
 *                     [--create <name> [--pool]] [--device <id>]
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using PhotoCleaner.Desktop.Security;
using PhotoCleaner.Desktop.Services;
using SkiaSharp;

if (args.Length < 2 || !Directory.Exists(args[1]))
{
    Console.Error.WriteLine("usage: PhoneStandIn <payload json | file> <folder> [--library <name|id>] [--create <name> [--pool]] [--device <id>]");
    return 2;
}
var qr = JsonSerializer.Deserialize<MobileQrPayload>(File.Exists(args[0]) ? File.ReadAllText(args[0]) : args[0])!;
var deviceId = Option("--device") ?? "phone-stand-in";
using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{qr.Port}/"), Timeout = Timeout.InfiniteTimeSpan };
http.DefaultRequestHeaders.Add("x-os", "android");

// Pairing: the desktop may first ask its user to accept this device, then shows the code.
Check(await http.PostAsJsonAsync("pair", new PairRequest(qr.SessionToken, deviceId, "Phone stand-in")), "pair");
Console.Write("Code shown on the desktop: ");
var code = Console.ReadLine()?.Trim() ?? string.Empty;
var confirm = Check(await http.PostAsJsonAsync("pair/confirm", new ConfirmRequest(qr.SessionToken, code)), "confirm");
var jwt = (await confirm.Content.ReadFromJsonAsync<ConfirmResponse>())!.Jwt;
var key = RequestSignature.DeriveDeviceSecret(Convert.FromBase64String(qr.Secret), deviceId);

// The desktop may ask its user where new mobile libraries go.
LibraryDto library;
if (Option("--create") is { } name)
{
    var layout = args.Contains("--pool") ? LibraryDto.LayoutPool : LibraryDto.LayoutByDate;
    library = await Read<LibraryDto>(Send(HttpMethod.Post, "/libraries", Json(new CreateLibraryRequest(Guid.NewGuid().ToString("N"), name, layout))));
}
else
{
    var wanted = Option("--library");
    var libraries = await Read<LibraryDto[]>(Send(HttpMethod.Get, "/libraries"));
    library = libraries.FirstOrDefault(l => wanted is null ? l.IsDefault : l.Id == wanted || l.Name == wanted)
        ?? (wanted is null ? libraries.FirstOrDefault() : null)
        ?? throw new InvalidOperationException($"no library {wanted} on the desktop; --create one");
}

// Asset ids are content hashes, so what the desktop already has is skipped.
var imported = await Read<string[]>(Send(HttpMethod.Get, "/assets"));
string[] photos = [".jpg", ".jpeg", ".png", ".heic", ".webp"], videos = [".mp4", ".mov", ".m4v"];
var files = Directory.EnumerateFiles(args[1]).Order()
    .Where(f => photos.Contains(Path.GetExtension(f).ToLowerInvariant()) || videos.Contains(Path.GetExtension(f).ToLowerInvariant()))
    .Select(f => new BatchMediaInfo(AssetId(f), Path.GetFileName(f), videos.Contains(Path.GetExtension(f).ToLowerInvariant())))
    .Where(f => !imported.Contains(f.AssetId))
    .DistinctBy(f => f.AssetId) // identical files share one id: each id is sent once a batch
    .ToList();

if (files.Count > 0)
{
    Check(await Send(HttpMethod.Post, "/batch", Json(new BatchRequest(library.Id, files))), "batch");
    foreach (var item in files)
    {
        var path = Path.Combine(args[1], item.FileName);
        var thumb = item.IsVideo ? [] : Thumbnail(path);
        var taken = Uri.EscapeDataString(File.GetLastWriteTime(path).ToString("yyyy-MM-ddTHH:mm:ss"));
        var query = $"asset={Uri.EscapeDataString(item.AssetId)}&taken={taken}&thumb={thumb.Length}";
        Check(await Send(HttpMethod.Put, $"/upload?{query}", [.. File.ReadAllBytes(path), .. thumb]), item.FileName);
        Console.WriteLine($"sent {item.FileName}");
    }
}
Check(await Send(HttpMethod.Post, "/session/end"), "session end");
Console.WriteLine($"{files.Count} new file(s) sent to {library.Name} ({library.Path})");
return 0;

string? Option(string option) => Array.IndexOf(args, option) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

// x-ts, x-nonce and x-sig over method, path, canonical query, time and nonce; a body adds its hash to the query.
Task<HttpResponseMessage> Send(HttpMethod method, string pathAndQuery, byte[]? body = null)
{
    if (body is not null)
        pathAndQuery += (pathAndQuery.Contains('?') ? "&" : "?") + $"{RequestSignature.BodyHashParameter}={RequestSignature.Sha256Hex(body)}";
    var parts = pathAndQuery.Split('?', 2);
    var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var nonce = RequestSignature.ToHex(RandomNumberGenerator.GetBytes(16));
    var signature = RequestSignature.Compute(key, method.Method, parts[0], RequestSignature.CanonicalQuery(parts.ElementAtOrDefault(1)), ts, nonce);
    var request = new HttpRequestMessage(method, pathAndQuery) { Content = body is null ? null : new ByteArrayContent(body) };
    request.Headers.Authorization = new("Bearer", jwt);
    request.Headers.Add(RequestSignature.TimestampHeader, ts.ToString());
    request.Headers.Add(RequestSignature.NonceHeader, nonce);
    request.Headers.Add(RequestSignature.SignatureHeader, RequestSignature.ToHex(signature));
    return http.SendAsync(request);
}

static HttpResponseMessage Check(HttpResponseMessage response, string what) => response.IsSuccessStatusCode ? response
    : throw new InvalidOperationException($"{what}: refused with {(int)response.StatusCode} {response.StatusCode}");

static async Task<T> Read<T>(Task<HttpResponseMessage> response) =>
    (await Check(await response, "request").Content.ReadFromJsonAsync<T>())!;

static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

static string AssetId(string path)
{
    using var file = File.OpenRead(path);
    return RequestSignature.ToHex(SHA256.HashData(file))[..32];
}

// A JPEG of at most 256 px a side, as a phone sends; empty when the image cannot be decoded.
static byte[] Thumbnail(string path)
{
    using var image = SKBitmap.Decode(path);
    if (image is null) return [];
    var scale = Math.Min(1f, 256f / Math.Max(image.Width, image.Height));
    var info = new SKImageInfo(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
    using var small = image.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    using var data = small.Encode(SKEncodedImageFormat.Jpeg, 80);
    return data.ToArray();
}
