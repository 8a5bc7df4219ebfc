/*
 * Plain model, without MessagePack keys, that pairs a referral code and a target SocialMedia with
 * a media code, a shareable URL and its generation time.
 */
namespace PhotoOrganizer.Core.Models;

/// <summary>
/// A ready-to-share referral link for one social media.
/// </summary>
public class ReferralLink
{
    public string ReferralCode { get; set; } = string.Empty;
    public SocialMedia SocialMedia { get; set; }
    public string MediaCode { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
}
