/*
 * Names the platforms a referral can be shared to, with implicit values from LinkedIn at 0 to
 * Other at 5.
 */
namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Enum representing different social media platforms
/// </summary>
public enum SocialMedia
{
    LinkedIn,
    Facebook,
    X,
    WhatsApp,
    Email,
    Other
}
