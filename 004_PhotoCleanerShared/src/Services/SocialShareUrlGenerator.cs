/*
 * Builds the share links of each platform for a URL and an optional message. Referral links are the
 * landing page with ?ref= and src=, src being the one-letter source code of the platform.
 */
using System.Web;

namespace PhotoCleaner.Shared.Services;

public class SocialShareUrlGenerator : ISocialShareUrlGenerator
{
    public Dictionary<string, string> GenerateStandardUrls(string url, string? message = null, string platform = "All")
    {
        var u = HttpUtility.UrlEncode(url);
        var m = HttpUtility.UrlEncode(string.IsNullOrWhiteSpace(message) ? url : $"{message} {url}");
        return new Dictionary<string, string>
        {
            ["linkedin"] = $"https://www.linkedin.com/sharing/share-offsite/?url={u}",
            ["facebook"] = $"https://www.facebook.com/sharer/sharer.php?u={u}",
            ["x"] = $"https://twitter.com/intent/tweet?text={m}",
            ["whatsapp"] = $"https://wa.me/?text={m}",
            ["email"] = $"mailto:?subject={HttpUtility.UrlEncode(message ?? string.Empty)}&body={m}"
        };
    }

    public Dictionary<string, string> GenerateReferralUrls(string referralCode, string? message = null, string? language = null, string? referralBaseUrl = null, string platform = "All")
    {
        var link = $"{referralBaseUrl}?ref={HttpUtility.UrlEncode(referralCode)}&src={GetSourceCode(platform)}";
        return GenerateStandardUrls(link, message, platform);
    }

    public string GetSourceCode(string platform) => platform switch
    {
        "Android" => "A",
        "Apple" => "I",
        "SL" => "S",
        "Windows" => "W",
        _ => "O"
    };
}
