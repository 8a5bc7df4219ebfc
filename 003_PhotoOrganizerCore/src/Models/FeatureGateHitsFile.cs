/*
 * Root object of the hits file: a MessagePack list of hit records, empty when new.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Contenu du fichier des rencontres avec des fonctionnalités soumises à licence.
/// </summary>
[MessagePackObject]
public sealed class FeatureGateHitsFile
{
    [Key(0)] public List<FeatureGateHitRecord> Hits { get; set; } = new();
}
