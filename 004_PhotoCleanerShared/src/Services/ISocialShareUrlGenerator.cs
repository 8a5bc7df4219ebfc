using System.Collections.Generic;
using System.Web;
using PhotoCleaner.Shared.Configuration;

namespace PhotoCleaner.Shared.Services
{
    /// <summary>
    /// Service for generating social media sharing URLs.
    /// </summary>
    public interface ISocialShareUrlGenerator
    {
        /// <summary>
        /// Generates shareable URLs for a given link.
        /// </summary>
        /// <param name="url">The URL to share.</param>
        /// <param name="message">Optional message to include with the share.</param>
        /// <param name="platform">Platform code for source tracking (e.g., SL, Android).</param>
        /// <returns>Dictionary of platform keys to their respective share URLs.</returns>
        Dictionary<string, string> GenerateStandardUrls(string url, string? message = null, string platform = "All");

        /// <summary>
        /// Generates shareable URLs for a referral link.
        /// </summary>
        /// <param name="referralCode">The referral code.</param>
        /// <param name="message">Optional custom message for referral shares.</param>
        /// <param name="language">Language code for the message.</param>
        /// <param name="referralBaseUrl">Optional base URL for the referral.</param>
        /// <param name="platform">Platform code for source tracking (e.g., SL, Android).</param>
        /// <returns>Dictionary of platform keys to their respective share URLs.</returns>
        Dictionary<string, string> GenerateReferralUrls(string referralCode, string? message = null, string? language = null, string? referralBaseUrl = null, string platform = "All");

        /// <summary>
        /// Gets the source code for tracking based on platform code.
        /// </summary>
        /// <param name="platform">Platform code (e.g., SL, Android, Apple).</param>
        /// <returns>Source code string for tracking.</returns>
        string GetSourceCode(string platform);
    }
}
