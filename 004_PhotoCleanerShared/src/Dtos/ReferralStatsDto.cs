/*
 * Plain data carriers for referral figures: a short summary of counts, points and an optional
 * rank, and a per-user response that nests the referrer, a points history and the referred users.
 * They hold no logic. Every non-nullable string property starts as an empty string and each list
 * starts as an empty list, so a new instance has no null members except those declared nullable.
 */
using System;
using System.Collections.Generic;

namespace PhotoCleaner.Shared.Dtos
{
    /// <summary>
    /// Basic referral statistics.
    /// </summary>
    public class ReferralStatsDto
    {
        /// <summary>
        /// Total number of referrals made by the user.
        /// </summary>
        public int TotalReferrals { get; set; }
        
        /// <summary>
        /// Total points earned from referrals.
        /// </summary>
        public int TotalPoints { get; set; }
        
        /// <summary>
        /// Optional rank within the referral program.
        /// </summary>
        public int? Rank { get; set; }
    }

    /// <summary>
    /// Detailed stats response for a specific user.
    /// </summary>
    public class UserStatsResponseDto
    {
        public string UserId { get; set; } = string.Empty;

        public string? Nickname { get; set; }

        public string ReferralCode { get; set; } = string.Empty;

        public int TotalPoints { get; set; }

        public int ReferralCount { get; set; }

        public int? Rank { get; set; }

        /// <summary>
        /// Nullable, like Rank, so an absent value stays distinct from zero; the code sets no range
        /// on it.
        /// </summary>
        public double? Percentile { get; set; }

        public ReferrerInfoDto? Referrer { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can append entries without a null check.
        /// </summary>
        public List<PointsHistoryDto> History { get; set; } = new();

        public List<ReferredUserDto> ReferredUsers { get; set; } = new();
    }

    public class PointsHistoryDto
    {
        public string EventType { get; set; } = string.Empty;
        public int Points { get; set; }
        public DateTime Timestamp { get; set; }
        public string ReferredUserId { get; set; } = string.Empty;
    }

    public class ReferredUserDto
    {
        public string UserId { get; set; } = string.Empty;
        public string? Nickname { get; set; }
        public DateTime JoinedDate { get; set; }
        public int TotalPhotos { get; set; }
        public int PointsGenerated { get; set; }
        public DateTime? LastActive { get; set; }
    }

    public class ReferrerInfoDto
    {
        public string UserId { get; set; } = string.Empty;
        public string? Nickname { get; set; }
        public string ReferralCode { get; set; } = string.Empty;
    }
}
