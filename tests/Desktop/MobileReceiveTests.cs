/*
 * The phone receiver over real HTTP on 127.0.0.1, through the services as AddPhotoOrganizerCore
 * and AddDesktopCommonServices register them: pairing, a signed upload into a library, and the
 * refusal of a bad signature and of a replayed nonce.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PhotoCleaner.Core.Helpers;
using PhotoCleaner.Desktop.DependencyInjection;
using PhotoCleaner.Desktop.Security;
using PhotoCleaner.Desktop.Services;
using PhotoOrganizer.Core.Interfaces;
using SkiaSharp;

namespace Selletix.Tests.Desktop;

/// <summary>
/// Rig starts the receiver, accepts every pairing request and captures the generated code. It reads
/// the QR payload for the port, session token and secret. Pairing posts pair, then pair/confirm
/// with that code, and gets back a JWT. Later requests carry the JWT as a bearer token plus
/// timestamp, nonce and signature headers. The signature is keyed with a device secret derived from
/// the QR secret and the device id; a request body adds its hash to the query before signing.
/// </summary>
public class MobileReceiveTests
{
    [Fact]
    public async Task Pairing_refuses_a_wrong_code_then_gives_a_jwt_and_trusts_the_device()
    {
        using var rig = await Rig.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await rig.Post("pair", new PairRequest(rig.Qr.SessionToken, Rig.DeviceId, "Test phone"))).StatusCode);
        // Adds one modulo 10000 and pads to four digits, so the result always differs from the
        // real code; for example, 9999 becomes 0000.
        var wrong = ((int.Parse(rig.Code) + 1) % 10000).ToString("0000");
        Assert.Equal(HttpStatusCode.Unauthorized, (await rig.Post("pair/confirm", new ConfirmRequest(rig.Qr.SessionToken, wrong))).StatusCode);

        var confirm = await rig.Post("pair/confirm", new ConfirmRequest(rig.Qr.SessionToken, rig.Code));
        var jwt = (await confirm.Content.ReadFromJsonAsync<ConfirmResponse>())!.Jwt;
        var tokens = rig.Host.Get<IMobileSessionTokenService>();
        // The JWT from confirmation validates and yields the paired device id.
        Assert.Equal(Rig.DeviceId, tokens.GetDeviceId(tokens.ValidateJwt(jwt)!));
        var registry = rig.Host.Get<IDeviceRegistryService>();
        // The desktop stores the same derived key the phone side computes from the QR secret.
        Assert.Equal(rig.Key, registry.GetPairingSecret(Rig.DeviceId));
        Assert.Equal("Test phone", registry.GetDisplayName(Rig.DeviceId));
    }

    [Fact]
    public async Task A_signed_upload_lands_in_the_library_with_history_recent_sync_and_count()
    {
        using var rig = await Rig.StartAsync();
        await rig.PairAsync();
        // The receiver asks where phone libraries live; answering with the phones folder places
        // the upload under phones/Trip.
        rig.Receiver.MobileLibraryRootRequested += (_, e) => e.RootDirectory.SetResult(rig.Host.Path("phones"));
        PhotoReceivedInfo? received = null;
        rig.Receiver.PhotoReceived += (_, e) => received = e;

        var created = await rig.Send(HttpMethod.Post, "/libraries", Json(new CreateLibraryRequest("trip", "Trip")));
        var library = (await created.Content.ReadFromJsonAsync<LibraryDto>())!;
        // The asset is announced in a batch before its upload.
        var batch = await rig.Send(HttpMethod.Post, "/batch", Json(new BatchRequest(library.Id, [new("asset-1", "a.jpg", false)])));
        Assert.Equal(HttpStatusCode.NoContent, batch.StatusCode);
        var photo = File.ReadAllBytes(TestMedia.Jpeg(rig.Host.Path("phone", "a.jpg"), SKColors.Red));
        byte[] thumb = [1, 2, 3];
        // The body is the photo followed by three thumbnail bytes; thumb=3 tells the receiver to
        // split that many bytes off the end.
        var upload = await rig.Send(HttpMethod.Put, "/upload?asset=asset-1&taken=2021-06-15T10:30:00&thumb=3", [.. photo, .. thumb]);
        Assert.Equal(HttpStatusCode.NoContent, upload.StatusCode);

        var path = Path.Combine(rig.Host.Path("phones", "Trip"), "2021", "06", "15", "a.jpg");
        Assert.Equal(photo, File.ReadAllBytes(path));
        // The taken time from the query sets both the day folder and the file's last write time.
        Assert.Equal(new DateTime(2021, 6, 15, 10, 30, 0), File.GetLastWriteTime(path));
        Assert.Equal(thumb, File.ReadAllBytes(InternalFolderHelper.GetThumbnailPath(path)));
        Assert.Equal(path, received?.FilePath);
        Assert.Contains("asset-1", rig.Host.Get<IMobileHistoryService>().GetImportedAssetIds(Rig.DeviceId));
        var synced = Assert.Single(rig.Host.Get<IRecentSyncService>().GetSince(DateTime.MinValue));
        // LibraryId is the id "trip" given at creation, not the display name.
        Assert.Equal((path, Rig.DeviceId, "trip"), (synced.FilePath, synced.DeviceId, synced.LibraryId));
        Assert.Single(rig.Host.Get<ILibraryContentService>().GetEntries(library.Path));
        Assert.Equal(1, rig.Receiver.ReceivedCount);
    }

    [Fact]
    public async Task A_bad_signature_and_a_replayed_nonce_are_refused()
    {
        using var rig = await Rig.StartAsync();
        await rig.PairAsync();
        // A correctly signed request whose signature header is replaced by 64 zeros must be
        // refused.
        var forged = rig.Signed(HttpMethod.Get, "/libraries", null, "n0");
        forged.Headers.Remove(RequestSignature.SignatureHeader);
        forged.Headers.Add(RequestSignature.SignatureHeader, new string('0', 64));
        Assert.Equal(HttpStatusCode.Unauthorized, (await rig.Http.SendAsync(forged)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await rig.Send(HttpMethod.Get, "/libraries", nonce: "n1")).StatusCode);
        // Reusing nonce n1 is refused even though the first request with it succeeded.
        Assert.Equal(HttpStatusCode.Unauthorized, (await rig.Send(HttpMethod.Get, "/libraries", nonce: "n1")).StatusCode);
    }

    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>A phone's request signed as RequestSignature checks: a body adds its hash to the query first.</summary>
    internal static HttpRequestMessage Signed(byte[] key, string jwt, HttpMethod method, string pathAndQuery, byte[]? body, string? nonce = null)
    {
        // The body hash joins the query as bsha before signing. For example, "/batch" becomes
        // "/batch?bsha=<hex>" and "/upload?asset=x" becomes "/upload?asset=x&bsha=<hex>".
        if (body is not null) pathAndQuery += (pathAndQuery.Contains('?') ? "&" : "?") + "bsha=" + RequestSignature.Sha256Hex(body);
        // Splits at the first '?' only; with no query, ElementAtOrDefault(1) gives null for the
        // canonical query.
        var parts = pathAndQuery.Split('?', 2);
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        nonce ??= Guid.NewGuid().ToString("N");
        var sig = RequestSignature.Compute(key, method.Method, parts[0], RequestSignature.CanonicalQuery(parts.ElementAtOrDefault(1)), ts, nonce);
        // The sent URL keeps the bsha parameter, so the receiver sees the same query that was
        // signed.
        var request = new HttpRequestMessage(method, pathAndQuery) { Content = body is null ? null : new ByteArrayContent(body) };
        request.Headers.Authorization = new("Bearer", jwt);
        request.Headers.Add(RequestSignature.TimestampHeader, ts.ToString());
        request.Headers.Add(RequestSignature.NonceHeader, nonce);
        request.Headers.Add(RequestSignature.SignatureHeader, RequestSignature.ToHex(sig));
        return request;
    }

    /// <summary>A started receiver with a desktop that accepts every device, and the phone's side.</summary>
    private sealed class Rig : IDisposable
    {
        public const string DeviceId = "phone-1";
        public CoreHost Host { get; } = new(s => s.AddDesktopCommonServices());
        public IMobileReceiveService Receiver { get; private set; } = null!;
        public MobileQrPayload Qr { get; private set; } = null!;
        public HttpClient Http { get; private set; } = null!;
        /// <summary>
        /// Derived on each read from the QR secret and device id; it is valid only after StartAsync
        /// has set Qr.
        /// </summary>
        public byte[] Key => RequestSignature.DeriveDeviceSecret(Convert.FromBase64String(Qr.Secret), DeviceId);
        public string Code { get; private set; } = "";
        /// <summary>
        /// Empty until PairAsync stores the confirmed JWT.
        /// </summary>
        private string _jwt = "";

        public static async Task<Rig> StartAsync()
        {
            var rig = new Rig();
            rig.Receiver = rig.Host.Get<IMobileReceiveService>();
            // Handlers are attached before StartAsync, so every pairing is accepted and the code
            // is captured as soon as it is generated.
            rig.Receiver.DevicePairingRequested += (_, e) => e.Accepted.SetResult(true);
            rig.Receiver.PairingCodeGenerated += (_, e) => rig.Code = e.PairingCode;
            await rig.Receiver.StartAsync();
            rig.Qr = JsonSerializer.Deserialize<MobileQrPayload>(rig.Receiver.BuildQrPayload())!;
            // Reaches the receiver on loopback at the port taken from the QR payload.
            rig.Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{rig.Qr.Port}/") };
            return rig;
        }

        public Task<HttpResponseMessage> Post(string path, object body) => Http.PostAsJsonAsync(path, body);

        public async Task PairAsync()
        {
            await Post("pair", new PairRequest(Qr.SessionToken, DeviceId, "Test phone"));
            var confirm = await Post("pair/confirm", new ConfirmRequest(Qr.SessionToken, Code));
            _jwt = (await confirm.Content.ReadFromJsonAsync<ConfirmResponse>())!.Jwt;
        }

        public HttpRequestMessage Signed(HttpMethod method, string pathAndQuery, byte[]? body, string? nonce) =>
            MobileReceiveTests.Signed(Key, _jwt, method, pathAndQuery, body, nonce);

        /// <summary>
        /// Each call signs anew, with a fresh timestamp and, unless one is given, a fresh nonce.
        /// </summary>
        public Task<HttpResponseMessage> Send(HttpMethod method, string pathAndQuery, byte[]? body = null, string? nonce = null) =>
            Http.SendAsync(Signed(method, pathAndQuery, body, nonce));

        public void Dispose()
        {
            // The client is disposed before the host that owns the receiver.
            Http?.Dispose();
            Host.Dispose();
        }
    }
}
