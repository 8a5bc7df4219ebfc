/*
 * Totals accumulated over all processing runs, serialized by MessagePack: photo, video,
 * mobile-transfer and error counts, run count, summed time in seconds, first and last run dates
 * and the years seen. Everything marked IgnoreMember is recomputed on read from these totals, and
 * each ratio returns a fixed value when its divisor is 0 instead of dividing. Each per-kind
 * average divides the whole summed time by that kind's count alone. OverallSuccessRate with 90
 * media and 10 errors is 100 × 90 / 100 = 90, and 100 when both are 0.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Statistiques globales agrégées sur tous les processing
/// </summary>
[MessagePackObject]
public class GlobalStatistics
{
    /// <summary>
    /// Total de photos traitées sur toutes les exécutions
    /// </summary>
    [Key(0)]
    public long TotalPhotosProcessed { get; set; }

    /// <summary>
    /// Total de vidéos traitées sur toutes les exécutions
    /// </summary>
    [Key(1)]
    public long TotalVideosProcessed { get; set; }

    /// <summary>
    /// Total de médias traités (photos + vidéos)
    /// </summary>
    [Key(2)]
    public long TotalMediaProcessed => TotalPhotosProcessed + TotalVideosProcessed;

    /// <summary>
    /// Total d'exécutions réalisées
    /// </summary>
    [Key(3)]
    public int TotalRuns { get; set; }

    /// <summary>
    /// Temps total de processing cumulé en secondes
    /// </summary>
    [Key(4)]
    public double TotalProcessingTimeSeconds { get; set; }

    /// <summary>
    /// Erreurs totales rencontrées
    /// </summary>
    [Key(5)]
    public long TotalErrors { get; set; }

    /// <summary>
    /// Date de la première exécution
    /// </summary>
    [Key(6)]
    public DateTime FirstRunDate { get; set; }

    /// <summary>
    /// Date de la dernière exécution
    /// </summary>
    [Key(7)]
    public DateTime LastRunDate { get; set; }

    /// <summary>
    /// Années uniques traitées (consolidées de toutes les exécutions)
    /// </summary>
    [Key(8)]
    public List<int> Years { get; set; } = new();

    /// <summary>
    /// Total de photos arrivées par transfert mobile
    /// </summary>
    [Key(9)]
    public long TotalMobilePhotosTransferred { get; set; }

    /// <summary>
    /// Temps moyen par photo (0 si aucune photo)
    /// </summary>
    [IgnoreMember]
    public double AverageTimePerPhoto =>
        TotalPhotosProcessed > 0
            ? TotalProcessingTimeSeconds / TotalPhotosProcessed
            : 0;

    /// <summary>
    /// Temps moyen par vidéo (0 si aucune vidéo)
    /// </summary>
    [IgnoreMember]
    public double AverageTimePerVideo =>
        TotalVideosProcessed > 0
            ? TotalProcessingTimeSeconds / TotalVideosProcessed
            : 0;

    /// <summary>
    /// Temps moyen par média (0 si aucun média)
    /// </summary>
    [IgnoreMember]
    public double AverageTimePerMedia =>
        TotalMediaProcessed > 0
            ? TotalProcessingTimeSeconds / TotalMediaProcessed
            : 0;

    /// <summary>
    /// Temps moyen par exécution (0 si aucune exécution)
    /// </summary>
    [IgnoreMember]
    public double AverageTimePerRun =>
        TotalRuns > 0
            ? TotalProcessingTimeSeconds / TotalRuns
            : 0;

    /// <summary>
    /// Taux de réussite global en pourcentage (100 si rien n'a été traité)
    /// </summary>
    [IgnoreMember]
    public double OverallSuccessRate =>
        TotalMediaProcessed + TotalErrors > 0
            ? 100.0 * TotalMediaProcessed / (TotalMediaProcessed + TotalErrors)
            : 100.0;

    /// <summary>
    /// Moyenne de photos par exécution
    /// </summary>
    [IgnoreMember]
    public double AveragePhotosPerRun =>
        TotalRuns > 0
            ? (double)TotalPhotosProcessed / TotalRuns
            : 0;

    /// <summary>
    /// Moyenne de vidéos par exécution
    /// </summary>
    [IgnoreMember]
    public double AverageVideosPerRun =>
        TotalRuns > 0
            ? (double)TotalVideosProcessed / TotalRuns
            : 0;

    /// <summary>
    /// Moyenne de médias par exécution
    /// </summary>
    [IgnoreMember]
    public double AverageMediaPerRun =>
        TotalRuns > 0
            ? (double)TotalMediaProcessed / TotalRuns
            : 0;

    /// <summary>
    /// Format durée lisible (xxs, xxm, xxh)
    /// </summary>
    [IgnoreMember]
    public string FormattedAverageTimePerRun
    {
        get
        {
            // Average seconds per run as a TimeSpan; the components read below are truncated, not
            // rounded.
            var ts = TimeSpan.FromSeconds(AverageTimePerRun);
            // Under a minute only whole seconds show: 45.7 s gives 45s.
            if (ts.TotalMinutes < 1)
                return $"{ts.Seconds}s";
            // Under an hour minutes and seconds show: 125 s gives 2m 5s.
            if (ts.TotalHours < 1)
                return $"{ts.Minutes}m {ts.Seconds}s";
            // Hours come from TotalHours cast to int, so they run past 24 with no day part: 90000
            // s gives 25h 0m, and seconds are dropped.
            return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        }
    }

    /// <summary>
    /// Total formaté en K/M
    /// </summary>
    [IgnoreMember]
    public string FormattedTotalPhotos
    {
        get
        {
            // Abbreviates with M from one million and K from one thousand, using the current
            // culture's number format.
            var total = TotalPhotosProcessed;
            // 2340000 gives 2.3M, 1499 gives 1K and 999 stays 999; F0 rounds, so 999600 gives
            // 1000K rather than 1.0M.
            return total >= 1000000
                ? $"{total / 1000000.0:F1}M"
                : total >= 1000
                    ? $"{total / 1000.0:F0}K"
                    : total.ToString();
        }
    }

    /// <summary>
    /// Total formaté en K/M pour l'affichage
    /// </summary>
    [IgnoreMember]
    public string FormattedTotalVideos
    {
        get
        {
            var total = TotalVideosProcessed;
            // Same thresholds and rounding as the photo total, applied to videos.
            return total >= 1000000
                ? $"{total / 1000000.0:F1}M"
                : total >= 1000
                    ? $"{total / 1000.0:F0}K"
                    : total.ToString();
        }
    }

    /// <summary>
    /// Total formaté en K/M pour l'affichage
    /// </summary>
    [IgnoreMember]
    public string FormattedTotalMedia
    {
        get
        {
            var total = TotalMediaProcessed;
            // Same rule applied to the photo and video sum, so 700 photos and 500 videos give 1K.
            return total >= 1000000
                ? $"{total / 1000000.0:F1}M"
                : total >= 1000
                    ? $"{total / 1000.0:F0}K"
                    : total.ToString();
        }
    }

    /// <summary>
    /// Plage d'années traitées (« N/A » si aucune, l'année seule si une seule,
    /// sinon « min-max »).
    /// </summary>
    [IgnoreMember]
    public string YearRange
    {
        get
        {
            // An empty list gives N/A.
            if (!Years.Any())
                return "N/A";

            // No repeats are removed here, so this and UniqueYearsCount rely on each year being
            // listed once; Min and Max are taken directly, so [2018, 2023, 2020] gives 2018-2023.
            if (Years.Count == 1)
                return Years.First().ToString();
            else
                return $"{Years.Min()}-{Years.Max()}";
        }
    }

    /// <summary>
    /// Nombre d'années traitées.
    /// </summary>
    [IgnoreMember]
    public int UniqueYearsCount => Years.Count;
}
