namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Clase que almacena información de metadatos para fotos y videos,
/// utilizando una sola clase en lugar de una estructura de herencia.
/// </summary>
public class MediaMetadataInfo
{
    /// <summary>
    /// Ancho de la imagen en píxeles.
    /// </summary>
    public int? Width { get; set; }
    
    /// <summary>
    /// Alto de la imagen en píxeles.
    /// </summary>
    public int? Height { get; set; }
    
    /// <summary>
    /// Modelo de cámara utilizado para capturar la imagen.
    /// </summary>
    public string? CameraModel { get; set; }
    
    /// <summary>
    /// Duración del archivo de video (si es aplicable).
    /// </summary>
    public TimeSpan? Duration { get; set; }
    
    /// <summary>
    /// Fecha y hora en que se tomó la imagen, extraída de los metadatos EXIF.
    /// </summary>
    public DateTime? DateTaken { get; set; }
}
