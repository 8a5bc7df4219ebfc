namespace PhotoOrganizer.Core.Models;

/// <summary>
/// L'« entitlement » du poste = ce à quoi il a droit, matérialisé par une licence :
/// un tier, un id de licence, des dates d'émission et d'expiration, les droits par
/// fonctionnalité (<see cref="Features"/>) et la période d'essai éventuelle.
/// </summary>
public sealed record Entitlement(
    ProductTier Tier,
    string? LicenseId,
    DateTimeOffset? ExpiresUtc,
    DateTimeOffset? IssuedUtc,
    IReadOnlyDictionary<string, FeatureGrant> Features,
    DateTimeOffset? FirstUsedUtc = null,
    DateTimeOffset? TrialEndsUtc = null)
{
    /// <summary>Entitlement minimal, sans licence (tier gratuit, aucune fonction à valeur propre).</summary>
    public static readonly Entitlement Free = new(
        ProductTier.Free,
        null,
        null,
        null,
        new Dictionary<string, FeatureGrant>(),
        null);

    /// <summary>
    /// <c>true</c> tant que la fin d'essai (<see cref="TrialEndsUtc"/>) est renseignée et
    /// pas encore atteinte.
    /// </summary>
    public bool IsInTrial => TrialEndsUtc.HasValue && TrialEndsUtc.Value > DateTimeOffset.UtcNow;

    /// <summary>
    /// Jours d'essai restants (arrondis au jour supérieur). <c>null</c> hors essai.
    /// </summary>
    public int? TrialDaysLeft => IsInTrial
        ? Math.Max(0, (int)Math.Ceiling((TrialEndsUtc!.Value - DateTimeOffset.UtcNow).TotalDays))
        : null;
}
