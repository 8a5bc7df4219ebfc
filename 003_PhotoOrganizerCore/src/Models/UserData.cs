/*
 * MessagePack-persisted sign-in cache of token and expiry, user and machine identifiers, referral
 * code, email, nickname and last update time, all nullable except LastUpdated.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

[MessagePackObject]
public class UserData
{
    [Key(0)] public string? Token { get; set; }
    [Key(1)] public DateTime? TokenExpiration { get; set; }
    [Key(2)] public string? UserId { get; set; }
    [Key(3)] public string? MachineGuid { get; set; }

    [Key(4)] public string? ReferralCode { get; set; }
    [Key(5)] public DateTime LastUpdated { get; set; }

    [Key(6)] public string? Email { get; set; }
    [Key(7)] public string? Nickname { get; set; }
}
