/*
 * Builds the short-lived token sent in the X-App-Attestation header when no bearer token is stored:
 * a JWT with the app version, a machine id (SHA-256 of the machine and user names), iat and a
 * five-minute exp. This build ships no signing key, so the token is unsigned.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace PhotoCleaner.Shared.Security;

public class AppAttestationService : IAppAttestationService
{
    public string GenerateAttestationToken()
    {
        var version = (Assembly.GetEntryAssembly() ?? typeof(AppAttestationService).Assembly).GetName().Version?.ToString() ?? "0.0.0";
        var machineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}")));
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(
            claims: new[]
            {
                new Claim("version", version),
                new Claim("machineId", machineId),
                new Claim(JwtRegisteredClaimNames.Iat, new DateTimeOffset(now).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
            },
            expires: now.AddMinutes(5));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
