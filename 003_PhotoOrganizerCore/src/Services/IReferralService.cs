using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Service interface for referral program operations
/// </summary>
public interface IReferralService
{
    /// <summary>
    /// Gets or creates a referral code
    /// </summary>
    /// <returns>ReferralCode object</returns>
    Task<ReferralCode> GetOrCreateReferralCodeAsync();

    /// <summary>
    /// Updates nickname in UserData only (without sending to Azure)
    /// </summary>
    /// <param name="nickname">Nickname to update</param>
    Task UpdateNicknameAsync(string nickname);

    /// <summary>
    /// Registers/updates email and nickname
    /// </summary>
    /// <param name="email">Email to register</param>
    /// <param name="nickname">Nickname/name to register</param>
    /// <param name="referrerCode">Optional referral code of the referrer</param>
    Task RegisterReferralAsync(string email, string nickname, string? referrerCode = null);

    /// <summary>
    /// Generates a referral link for the given social media platform
    /// </summary>
    /// <param name="referralCode">The referral code</param>
    /// <param name="socialMedia">Target social media platform</param>
    /// <returns>Referral link object</returns>
    ReferralLink GenerateReferralLink(string referralCode, SocialMedia socialMedia);

    /// <summary>
    /// Generates social media share URLs
    /// </summary>
    /// <param name="referralCode">The referral code</param>
    /// <param name="message">Optional custom message</param>
    /// <param name="language">Current app language for localized messages</param>
    /// <param name="platform">"All" or the name of a single platform</param>
    /// <returns>Dictionary of platform names to share URLs</returns>
    Dictionary<string, string> GenerateSocialShareUrls(string referralCode, string? message = null, string? language = null, string platform = "All");

    /// <summary>
    /// Gets the machine GUID
    /// </summary>
    /// <returns>Machine GUID or null if not available</returns>
    string? GetMachineGuid();

    /// <summary>
    /// Generates a hash code from machine GUID
    /// </summary>
    /// <param name="machineGuid">The machine GUID</param>
    string GenerateHashCode(string machineGuid);

    /// <summary>
    /// Sends referral data to Azure
    /// </summary>
    /// <param name="referralCode">The referral code</param>
    /// <param name="nickname">The nickname associated with the referral code</param>
    Task SendReferralToAzureAsync(string referralCode, string nickname);
}
