/*
 * Holds the sign-in JWT: hands it out while it is still valid, saves a new one and clears it.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface IAuthenticationService
{
    /// <summary>
    /// Returns the stored token, or null when there is none or it has expired.
    /// </summary>
    string? GetToken();
    /// <summary>
    /// Asynchronous form of GetToken, preferred before HTTP calls.
    /// </summary>
    Task<string?> GetTokenAsync(CancellationToken cancellationToken = default);
    void SaveToken(string token);
    bool IsTokenValid();
    void ClearToken();
}
