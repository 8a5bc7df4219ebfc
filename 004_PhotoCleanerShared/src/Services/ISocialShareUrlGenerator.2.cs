namespace PhotoCleaner.Shared.Services;

/// <summary>
/// Service for generating social sharing URLs for various platforms.
/// Centralizes URL generation logic to ensure consistency across Android and Windows clients.
/// Supports platform-specific filtering to generate only needed URLs or all when debugging.
/// </summary>
public interface ISocialShareUrlGenerator
{
    /// <summary>
    /// Generate standard share URLs for a given URL and message
    /// </summary>
    /// <param name="url">The URL to share (app store link, referral link, etc.)</param>
    /// <param name="message">Optional custom message</param>
    /// <param name="platform">Platform to generate URLs for: "Android", "Windows", or "All"</param>
    /// <returns>Dictionary of platform -> share URL (filtered by platform parameter)</returns>
    Dictionary<string, string> GenerateStandardUrls(string url, string? message = null, string platform = "All");
    
    /// <summary>
    /// Generate referral-specific share URLs with tracking
    /// </summary>
    /// <param name="referralCode">Referral code (e.g., 12345 or ABCDE)</param>
    /// <param name="message">Optional custom message</param>
    /// <param name="language">Language/culture code (e.g., "en", "fr", "es"). Null = use sender's preferred language</param>
    /// <param name="referralBaseUrl">Optional base URL for referrals (default: "https://veltavangames.com/wpcr/getApp")</param>
    /// <param name="platform">Platform to generate URLs for: "Android", "Windows", or "All"</param>
    /// <returns>Dictionary of platform -> referral share URL (filtered by platform parameter)</returns>
    Dictionary<string, string> GenerateReferralUrls(string referralCode, string? message = null, string? language = null, string? referralBaseUrl = null, string platform = "All");
    
    /// <summary>
    /// Get platform-specific source code for social sharing messages
    /// </summary>
    /// <param name="platform">Platform name: "Facebook", "Twitter", "Android", "Windows", "WhatsApp", etc.</param>
    /// <returns>Source code letter (F, T, A, W, S, L, etc.)</returns>
    string GetSourceCode(string platform);
}
