using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Representa una foto con su destino de organización
/// </summary>
[MessagePackObject]
public class PhotoFileWithDestination
{
    /// <summary>
    /// Ruta completa del archivo de origen de la foto
    /// </summary>
    [Key(0)]
    public string SourcePath { get; set; } = string.Empty;
        
    /// <summary>
    /// Carpeta de destino de la foto dentro de la estructura organizada
    /// </summary>
    [Key(1)]
    public string DestinationFolder { get; set; } = string.Empty;
        
    /// <summary>
    /// Fecha en que se tomó la foto (desde metadatos EXIF)
    /// </summary>
    [Key(2)]
    public DateTime? DateTaken { get; set; }
    
    /// <summary>
    /// Indica si la foto es un duplicado de otra procesada
    /// </summary>
    [Key(3)]
    public bool IsDuplicate { get; set; } = false;
}
