/*
 * Counters for one import batch: files seen, processed, imported, skipped as duplicates and
 * failed, bytes written, the stop flag and the destination of each imported file.
 */
namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Bilan d'un lot d'import : ce qui a été importé, ignoré en doublon, échoué, et
/// combien d'octets l'import a écrits.
/// </summary>
public class ImportRunResult
{
    /// <summary>
    /// Total 100 with Processed 60 gives NotProcessed 40; any non-zero gap marks a run that ended
    /// early.
    /// </summary>
    public int Total { get; set; }
    public int Processed { get; set; }
    public int Imported { get; set; }
    public int Duplicates { get; set; }
    public int Failed { get; set; }

    /// <summary>
    /// Fichiers du run pas encore traités quand il s'est arrêté (<see cref="Total"/> −
    /// <see cref="Processed"/>). Non-zéro ⇒ arrêt avant la fin.
    /// </summary>
    public int NotProcessed => Total - Processed;
    public long ImportedBytes { get; set; }

    /// <summary>
    /// Arrêt prématuré du run (bouton STOP) plutôt que fin complète de la liste.
    /// </summary>
    public bool Stopped { get; set; }

    /// <summary>
    /// Destinations finales des fichiers effectivement importés.
    /// </summary>
    public List<string> ImportedDestinationPaths { get; } = new();
}
