/*
 * MessagePack-serialized referral code with its nickname, the machine GUID it belongs to and its
 * generation time, stored in four array slots.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// A referral code and its nickname, held locally on the user's device.
/// </summary>
[MessagePackObject]
public class ReferralCode
{
    [Key(0)] public string Code { get; set; } = string.Empty;
    [Key(1)] public string Nickname { get; set; } = string.Empty;
    [Key(2)] public string MachineGuid { get; set; } = string.Empty;
    [Key(3)] public DateTime GeneratedAt { get; set; }
}
