namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Social media channels a referral can target. Each maps to a 2-character code that is embedded
/// in the referral link.
/// </summary>
public enum SocialMedia
{
    /// <summary>LinkedIn — "LI"</summary>
    LinkedIn,
    /// <summary>Facebook — "FB"</summary>
    Facebook,
    /// <summary>X (formerly Twitter) — "XW"</summary>
    X,
    /// <summary>WhatsApp — "WA"</summary>
    WhatsApp,
    /// <summary>Email — "EM"</summary>
    Email,
    /// <summary>Any other media — "OT"</summary>
    Other
}

/// <summary>
/// Extensions on <see cref="SocialMedia"/> for its code and display name.
/// </summary>
public static class SocialMediaExtensions
{
    /// <summary>Two-character code placed in the referral link.</summary>
    public static string GetCode(this SocialMedia socialMedia) => socialMedia switch
    {
        SocialMedia.LinkedIn => "LI",
        SocialMedia.Facebook => "FB",
        SocialMedia.X => "XW",
        SocialMedia.WhatsApp => "WA",
        SocialMedia.Email => "EM",
        SocialMedia.Other => "OT",
        _ => "OT"
    };

    /// <summary>Human-readable name, e.g. "LinkedIn".</summary>
    public static string GetDisplayName(this SocialMedia socialMedia) => socialMedia switch
    {
        SocialMedia.LinkedIn => "LinkedIn",
        SocialMedia.Facebook => "Facebook",
        SocialMedia.X => "X (Twitter)",
        SocialMedia.WhatsApp => "WhatsApp",
        SocialMedia.Email => "Email",
        SocialMedia.Other => "Other",
        _ => "Other"
    };
}
