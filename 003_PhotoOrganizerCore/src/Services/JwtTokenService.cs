/*
 * Signs short-lived JSON Web Tokens with RS256, using an RSA private key read once, in the
 * constructor, from a PEM text resource embedded in the assembly. Each GenerateToken call builds a
 * token for the issuer and audience fixed at construction. The token carries the version, machine
 * id and issue time, and expires after the given minutes.
 */
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// JWT token service using RSA asymmetric key pair.
/// </summary>
public class JwtTokenService : IJwtTokenService
{
    /// <summary>
    /// Held for the service's lifetime and reused by every GenerateToken call.
    /// </summary>
    private readonly RSA _privateKey;
    private readonly string _issuer;
    private readonly string _audience;

    public JwtTokenService(string issuer, string audience)
    {
        _privateKey = LoadPrivateKeyFromResource();
        _issuer = issuer;
        _audience = audience;
    }

    /// <summary>
    /// Charge la cle privee embarquee comme ressource texte (welcome.jpg).
    /// RSA.ImportFromPem ignore le texte hors des marqueurs -----BEGIN/END.
    /// </summary>
    private static RSA LoadPrivateKeyFromResource()
    {
        var assembly = typeof(JwtTokenService).Assembly;
        // A missing resource throws, so the service cannot be constructed without its key.
        using var resourceStream = assembly.GetManifestResourceStream("PhotoOrganizer.Core.Resources.welcome.jpg")
            ?? throw new InvalidOperationException("Resource welcome.jpg introuvable dans l'assembly.");
        using var reader = new StreamReader(resourceStream);
        string pem = reader.ReadToEnd();

        var rsa = RSA.Create();
        rsa.ImportFromPem(pem);

        return rsa;
    }

    /// <summary>
    /// Example: expireMinutes 5 sets exp to five minutes after now, while iat is the current Unix
    /// time in seconds.
    /// </summary>
    public string GenerateToken(string version, string machineId, int expireMinutes = 5)
    {
        var signingCredentials = new SigningCredentials(new RsaSecurityKey(_privateKey), SecurityAlgorithms.RsaSha256);

        var claims = new[]
        {
            new Claim("version", version),
            new Claim("machineId", machineId),
            new Claim(JwtRegisteredClaimNames.Iat, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
        };

        var token = new JwtSecurityToken(
            _issuer,
            _audience,
            claims,
            expires: DateTime.UtcNow.AddMinutes(expireMinutes),
            signingCredentials: signingCredentials
        );

        // WriteToken produces the compact dot-separated header, payload and signature string.
        var handler = new JwtSecurityTokenHandler();
        return handler.WriteToken(token);
    }
}
