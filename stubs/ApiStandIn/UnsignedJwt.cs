/*
 * Part of the API stand-in for the program's server. Tokens are unsigned JWTs (header alg "none",
 * empty signature): the program reads their claims without validating them, and no signing key
 * exists anywhere. Reading only decodes the payload; nothing here proves who made a token.
 */
using System.Text;
using System.Text.Json;

namespace ApiStandIn;

public static class UnsignedJwt
{
    private static readonly byte[] Header = """{"alg":"none","typ":"JWT"}"""u8.ToArray();

    public static string Write(IReadOnlyDictionary<string, object> claims) =>
        $"{Base64Url(Header)}.{Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims))}.";

    /// <summary>The payload of a three-part token, or null when it is not one.</summary>
    public static JsonElement? Read(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || parts[1].Length == 0) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    public static bool IsExpired(JsonElement claims) =>
        claims.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
        && seconds <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>A field of a JSON object as text (strings as they are, numbers and booleans as
    /// written), matched without regard to case; null when absent or null.</summary>
    public static string? Field(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in element.EnumerateObject())
        {
            if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            return property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => property.Value.GetRawText(),
            };
        }
        return null;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
