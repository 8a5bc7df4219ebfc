namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Données de l'événement levé quand un appel rencontre une fonctionnalité soumise
/// à licence (<see cref="ProductFeature"/>).
/// </summary>
public sealed class FeatureGateHitEventArgs(ProductFeature feature, string context) : EventArgs
{
    /// <summary>Fonctionnalité rencontrée.</summary>
    public ProductFeature Feature { get; } = feature;

    /// <summary>
    /// Contexte de l'appel qui a rencontré la fonctionnalité.
    /// </summary>
    public string Context { get; } = context;
}
