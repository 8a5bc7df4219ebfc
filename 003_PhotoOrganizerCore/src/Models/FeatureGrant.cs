namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Droit sur une fonctionnalité.
///
/// <para><see cref="Limit"/> : null = illimité, 0 = désactivé, n = plafond.
/// <see cref="Enforced"/> = <c>true</c> ⇒ le plafond est strict.</para>
/// </summary>
public sealed record FeatureGrant(int? Limit, bool Enforced);
