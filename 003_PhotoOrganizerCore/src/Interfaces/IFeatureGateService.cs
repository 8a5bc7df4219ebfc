/*
 * Checks features against the current entitlement and records the checks it does not grant. The
 * recorded hits are drained for the next engagement report and can be put back if sending fails.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IFeatureGateService
{
    event EventHandler<FeatureGateHitEventArgs>? FeatureGateHit;
    /// <summary>
    /// Returns whether the feature may be used. A check the entitlement does not grant is recorded
    /// as a hit with the optional context and raises FeatureGateHit.
    /// </summary>
    bool Check(ProductFeature feature, string? context = null);
    /// <summary>
    /// Removes and returns the recorded hits in their transport form.
    /// </summary>
    IReadOnlyCollection<string> DrainHits();
    /// <summary>
    /// Puts the hits of the last DrainHits back, for when they could not be sent.
    /// </summary>
    void RestoreLastDrain();
}
