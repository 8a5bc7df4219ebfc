/*
 * Gives the current entitlement, derived from the signed engagement token, and answers per-feature
 * questions: granted or not, minimum tier, limit and enforcement. Changed fires when a refresh
 * changes the tier.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IEntitlementService
{
    event EventHandler? Changed;
    Entitlement Current { get; }
    bool HasFeature(ProductFeature feature);
    ProductTier MinimumTier(ProductFeature feature);
    int? GetLimit(ProductFeature feature);
    bool IsEnforced(ProductFeature feature);
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
