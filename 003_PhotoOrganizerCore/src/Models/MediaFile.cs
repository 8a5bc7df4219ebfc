/*
 * Immutable description of one photo or video found during a run: its full source path, file name,
 * capture date from metadata (null when unreadable), media type and whether it duplicates another
 * file in the same run. Every value is fixed in the constructor, since the properties have no
 * setters.
 */
namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Archivo multimedia (foto o video) con sus datos básicos.
/// </summary>
public class MediaFile
{
    /// <summary>
    /// Ruta completa del archivo multimedia original.
    /// </summary>
    public string SourcePath { get; }

    /// <summary>
    /// Nombre del archivo multimedia.
    /// </summary>
    public string FileName { get; }

    /// <summary>
    /// Fecha en que se tomó la foto o grabó el video, extraída de los metadatos.
    /// Será null si no se pueden extraer los metadatos.
    /// </summary>
    public DateTime? DateTaken { get; }

    /// <summary>
    /// Indica si se detectó que el archivo es un duplicado de otro procesado en esta misma ejecución.
    /// </summary>
    public bool IsDuplicate { get; }

    /// <summary>
    /// Tipo de contenido multimedia: Foto o Video.
    /// </summary>
    public MediaType MediaType { get; }

    /// <summary>
    /// Crea una nueva instancia de la clase MediaFile.
    /// </summary>
    /// <param name="sourcePath">Ruta completa del archivo original.</param>
    /// <param name="fileName">Nombre del archivo.</param>
    /// <param name="dateTaken">Fecha de captura o grabación del archivo.</param>
    /// <param name="mediaType">Tipo de medio: Foto o Video.</param>
    /// <param name="isDuplicate">Indica si el archivo es un duplicado.</param>
    public MediaFile(string sourcePath, string fileName, DateTime? dateTaken, MediaType mediaType, bool isDuplicate = false)
    {
        // Values are stored exactly as passed, with no checks, so a null date is kept as is;
        // isDuplicate is false when the caller omits it.
        SourcePath = sourcePath;
        FileName = fileName;
        DateTaken = dateTaken;
        MediaType = mediaType;
        IsDuplicate = isDuplicate;
    }
}
