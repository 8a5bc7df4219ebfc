/*
 * Running statistics for one output folder, serialized by MessagePack: photo, video, discovery and
 * duplicate counts, run count, first and last run dates, the years seen and the machine ids of
 * first and latest touch. Members marked IgnoreMember are worked out on each read and never
 * stored. The per-run averages divide by ProcessingRunCount and give 0 when it is 0; with 30
 * photos, 10 videos and 4 runs, AverageMediaPerRun is 10. DirectoryName trims trailing slashes
 * first, so a path ending in 2021 followed by a backslash still yields 2021.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Statistiques pour un répertoire spécifique
/// </summary>
[MessagePackObject]
public class DirectoryStatistics
{
    /// <summary>
    /// Chemin du répertoire de sortie
    /// </summary>
    [Key(0)]
    public string DirectoryPath { get; set; } = string.Empty;

    /// <summary>
    /// Nombre total de photos organisées dans ce répertoire
    /// </summary>
    [Key(1)]
    public int TotalPhotoCount { get; set; }

    /// <summary>
    /// Nombre total de vidéos organisées dans ce répertoire
    /// </summary>
    [Key(2)]
    public int TotalVideoCount { get; set; }

    /// <summary>
    /// Nombre total de médias (photos + vidéos)
    /// </summary>
    [Key(3)]
    public int TotalMediaCount => TotalPhotoCount + TotalVideoCount;

    /// <summary>
    /// Nombre d'exécutions de processing sur ce répertoire
    /// </summary>
    [Key(4)]
    public int ProcessingRunCount { get; set; }

    /// <summary>
    /// Date de la première exécution
    /// </summary>
    [Key(5)]
    public DateTime FirstProcessingDate { get; set; }

    /// <summary>
    /// Date de la dernière exécution
    /// </summary>
    [Key(6)]
    public DateTime LastProcessingDate { get; set; }

    /// <summary>
    /// Années des photos organisées
    /// </summary>
    [Key(7)]
    public List<int> Years { get; set; } = new();

    /// <summary>
    /// Total des photos découvertes
    /// </summary>
    [Key(8)]
    public int TotalPhotosDiscovered { get; set; }

    /// <summary>
    /// Total des vidéos découvertes
    /// </summary>
    [Key(9)]
    public int TotalVideosDiscovered { get; set; }

    /// <summary>
    /// Total des doublons détectés
    /// </summary>
    [Key(10)]
    public int TotalDuplicateCount { get; set; }

    /// <summary>Identifiant de la machine du premier passage sur ce répertoire.</summary>
    [Key(11)]
    public string? CreatedByMachineId { get; set; }

    /// <summary>Identifiant de la dernière machine ayant touché ce répertoire.</summary>
    [Key(12)]
    public string? LastModifiedByMachineId { get; set; }

    /// <summary>
    /// Nom du répertoire (extrait du chemin pour faciliter l'affichage)
    /// </summary>
    [IgnoreMember]
    public string DirectoryName => Path.GetFileName(DirectoryPath.TrimEnd('\\', '/'));

    /// <summary>
    /// Moyenne photos par run pour ce répertoire
    /// </summary>
    [IgnoreMember]
    public double AveragePhotosPerRun =>
        ProcessingRunCount > 0 ? (double)TotalPhotoCount / ProcessingRunCount : 0;

    /// <summary>
    /// Moyenne vidéos par run pour ce répertoire
    /// </summary>
    [IgnoreMember]
    public double AverageVideosPerRun =>
        ProcessingRunCount > 0 ? (double)TotalVideoCount / ProcessingRunCount : 0;

    /// <summary>
    /// Moyenne médias par run pour ce répertoire
    /// </summary>
    [IgnoreMember]
    public double AverageMediaPerRun =>
        ProcessingRunCount > 0 ? (double)TotalMediaCount / ProcessingRunCount : 0;

    /// <summary>
    /// Plage d'années présentes dans ce répertoire (« N/A » si aucune, l'année seule
    /// si une seule, sinon « première-dernière »).
    /// </summary>
    [IgnoreMember]
    public string YearRange
    {
        // Rebuilt on every read from Years, which may hold repeats in any order.
        get
        {
            // An empty list gives N/A before any sorting is done.
            if (!Years.Any())
                return "N/A";

            // Repeats are dropped and years sorted ascending: [2021, 2019, 2021] becomes [2019,
            // 2021], giving 2019-2021.
            var sortedYears = Years.Distinct().OrderBy(y => y).ToList();
            // A single distinct year prints alone, so [2020, 2020] gives 2020 rather than a range.
            if (sortedYears.Count == 1)
                return sortedYears[0].ToString();
            else
                return $"{sortedYears.First()}-{sortedYears.Last()}";
        }
    }

    /// <summary>
    /// Nombre d'années uniques présentes dans ce répertoire.
    /// </summary>
    [IgnoreMember]
    public int UniqueYearsCount => Years.Distinct().Count();
}
