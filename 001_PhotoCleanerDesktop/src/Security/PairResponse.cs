/*
 * JSON reply to a pairing request, holding the pairing code and a JWT.
 */
using System.Text.Json.Serialization;

namespace PhotoCleaner.Desktop.Security;

public sealed record PairResponse(
    [property: JsonPropertyName("pairingCode")] string PairingCode,
    [property: JsonPropertyName("jwt")] string Jwt);
