/*
 * One persisted hit on a licence-gated feature: the feature as a string plus optional free-form
 * data.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Trace persistée d'une rencontre avec une fonctionnalité soumise à licence.
/// </summary>
[MessagePackObject]
public sealed class FeatureGateHitRecord
{
    [Key(0)] public string Feature { get; set; } = string.Empty;
    [Key(1)] public string? Data { get; set; }
}
