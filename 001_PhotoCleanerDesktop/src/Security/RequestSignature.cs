/*
 * Builds and checks HMAC-SHA256 request signatures. DeriveDeviceSecret turns a session secret and
 * device ID into the signing key, CanonicalQuery normalises the query, and Compute signs method,
 * path, canonical query, timestamp and nonce. SignatureEquals then compares that result with the
 * hex taken from the signature header. The body is covered only through its SHA-256 hex sent as a
 * query parameter, which therefore passes through the signed canonical query. Both sides must
 * build exactly the same input, so any change to the layout or canonical rules makes signatures
 * from the other side stop matching.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace PhotoCleaner.Desktop.Security;

public static class RequestSignature
{
    /// <summary>
    /// Header carrying the client's Unix timestamp in seconds.
    /// </summary>
    public const string TimestampHeader = "x-ts";

    /// <summary>
    /// Header carrying a per-request random string.
    /// </summary>
    public const string NonceHeader = "x-nonce";

    /// <summary>
    /// Header carrying the hex-encoded HMAC.
    /// </summary>
    public const string SignatureHeader = "x-sig";

    /// <summary>
    /// Query parameter carrying the hex-encoded SHA-256 of the raw body.
    /// </summary>
    public const string BodyHashParameter = "bsha";

    /// <summary>
    /// Derived secret length (HMAC-SHA256 output).
    /// </summary>
    public const int SecretLength = 32;

    /// <summary>
    /// How far in the past or future a client clock may drift before the request is rejected.
    /// </summary>
    public const long MaxClockSkewSeconds = 600; // 10 minutes

    /// <summary>
    /// Derives the device-specific pairing secret:
    /// <c>HMAC-SHA256(key: sessionSecret, data: deviceId)</c>.
    /// </summary>
    /// <param name="sessionSecret">The raw session secret.</param>
    /// <param name="deviceId">The paired device's persistent identifier.</param>
    /// <returns>32 raw bytes.</returns>
    public static byte[] DeriveDeviceSecret(byte[] sessionSecret, string deviceId)
        => HMACSHA256.HashData(sessionSecret, Encoding.UTF8.GetBytes(deviceId));

    /// <summary>
    /// Canonicalises a raw query string by percent-decoding every name/value pair, sorting the
    /// <c>name=value</c> pairs ordinally, and rejoining with <c>&amp;</c>.
    /// </summary>
    public static string CanonicalQuery(string? rawQuery)
    {
        // A null or empty query gives an empty string, so Compute still gets an empty line between
        // path and timestamp.
        if (string.IsNullOrEmpty(rawQuery)) return string.Empty;

        // ParseQueryString percent-decodes names and values and turns '+' into a space, so 'a=%41'
        // and 'a=A' give the same canonical pair.
        NameValueCollection parsed = HttpUtility.ParseQueryString(rawQuery);
        List<string> pairs = new(parsed.Count);
        foreach (string? key in parsed.AllKeys)
        {
            if (key is null) continue;
            // A repeated name yields one pair with its values comma-joined: 'a=1&a=2' becomes
            // 'a=1,2'.
            pairs.Add(key + "=" + (parsed[key] ?? string.Empty));
        }
        // Ordinal sorting makes parameter order irrelevant: 'b=2&a=1' canonicalises to 'a=1&b=2'.
        pairs.Sort(StringComparer.Ordinal);
        return string.Join('&', pairs);
    }

    /// <summary>
    /// Computes the HMAC-SHA256 for a canonicalised request. The input layout is:
    /// <code>{method}\n{path}\n{canonicalQuery}\n{unixTimestamp}\n{nonce}</code>
    /// where <c>canonicalQuery</c> is the output of <see cref="CanonicalQuery"/>.
    /// </summary>
    public static byte[] Compute(
        byte[] key,
        string method,
        string path,
        string canonicalQuery,
        long unixTimestamp,
        string nonce)
    {
        string input = $"{method}\n{path}\n{canonicalQuery}\n{unixTimestamp}\n{nonce}";
        return HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(input));
    }

    /// <summary>
    /// Convert.ToHexString emits upper case; lowering gives hex produced here one fixed case.
    /// </summary>
    public static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Computes the SHA-256 of <paramref name="data"/> and returns it as a lower-case hex
    /// string.
    /// </summary>
    public static string Sha256Hex(byte[] data) => ToHex(SHA256.HashData(data));

    public static bool SignatureEquals(byte[] expected, string providedHex)
    {
        if (string.IsNullOrWhiteSpace(providedHex)) return false;

        byte[] provided;
        try
        {
            provided = Convert.FromHexString(providedHex);
        }
        catch (FormatException)
        {
            return false;
        }
        // FixedTimeEquals returns false when lengths differ and takes the same time wherever bytes
        // differ; odd-length or non-hex input has already returned false from the FormatException
        // branch.
        return CryptographicOperations.FixedTimeEquals(expected, provided);
    }
}
