namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Representa una foto con sus metadatos relacionados
/// </summary>
[Obsolete("Use MediaFile instead. This class will be removed in a future version.")]
public class Photo : MediaFile
{
    /// <summary>
    /// Crea una nueva instancia de la clase Photo.
    /// </summary>
    /// <param name="sourcePath">La ruta de origen de la foto</param>
    /// <param name="fileName">El nombre del archivo de la foto</param>
    /// <param name="dateTaken">La fecha en que se tomó la foto, extraída de los metadatos EXIF</param>
    /// <param name="isDuplicate">Indica si la foto es un duplicado de otra procesada en esta ejecución</param>
    public Photo(string sourcePath, string fileName, DateTime? dateTaken, bool isDuplicate = false)
        : base(sourcePath, fileName, dateTaken, MediaType.Photo, isDuplicate)
    {
    }
}
