/*
 * Wire shapes of the engagement, referral-registration and notify-signup calls. The engagement and
 * referral answers are read case-insensitively; the notify-signup request is posted as JSON.
 */
namespace PhotoCleaner.Shared.Dtos
{
    /// <summary>
    /// Answer of the engagement endpoint: the bearer token and the identity it was issued for.
    /// </summary>
    public class EngagementResponseDto
    {
        public string Token { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public string? MachineGuid { get; set; }
        public string? ReferralCode { get; set; }
        public bool IsNewUser { get; set; }
    }

    /// <summary>
    /// Answer of the referral registration endpoint.
    /// </summary>
    public class ReferralRegistrationResponseDto
    {
        public string Token { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public string? MachineGuid { get; set; }
        public string? ReferralCode { get; set; }
        public string? Email { get; set; }
        public string? Nickname { get; set; }
    }

    /// <summary>
    /// Body of the notify-signup request (beta e-mail sign-up).
    /// </summary>
    public class NotifySignupRequestDto
    {
        public string Email { get; set; } = string.Empty;
        public string? Language { get; set; }
        public string? Os { get; set; }
        public string? App { get; set; }
    }
}
