using System;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// An offer shown to the user, optionally tied to a plan tier, price, discount or promo code.
/// </summary>
public sealed record AppOffer(
    string Id,
    string Title,
    string? Description,
    string? TargetTier,
    long? PriceAmount,
    string? Currency,
    int? DiscountPercent,
    string? PromoCode,
    string? DetailsUrl,
    DateTimeOffset? ExpiresUtc,
    bool AppliedAtCheckout = false);
