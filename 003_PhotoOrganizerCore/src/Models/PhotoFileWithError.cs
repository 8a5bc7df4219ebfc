using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Representa una foto que ha fallado con su mensaje de error
/// </summary>
[MessagePackObject]
public class PhotoFileWithError
{
    /// <summary>
    /// Ruta completa del archivo fallido
    /// </summary>
    [Key(0)]
    public string FilePath { get; set; } = string.Empty;
        
    /// <summary>
    /// Mensaje de error detallado
    /// </summary>
    [Key(1)]
    public string Error { get; set; } = string.Empty;
}
