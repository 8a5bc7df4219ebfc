/*
 * Records one organizing run and is persisted with MessagePack, where each integer Key fixes a
 * field's slot in the serialized array, so slots, not declaration order, must stay stable for
 * stored histories to load; StartTime and EndTime take slots 0 and 1 though declared after the
 * directories. Per-file lists and counters are set by callers, while members marked IgnoreMember
 * are recomputed on every read and never stored. TotalProcessed uses the ProcessedFiles count and
 * falls back to the stored TotalFilesProcessed only when that list is empty, so histories saved
 * without per-file lists still report a count. SuccessRate divides TotalProcessed by
 * TotalProcessed plus TotalErrors, so 9 processed and 1 error give 90, and it returns 100 when
 * both are zero instead of dividing by zero.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Clase para almacenar el historial de procesamiento de fotos.
/// </summary>
[MessagePackObject]
public class ProcessingHistory
{
    /// <summary>
    /// Directorio de origen de las fotos procesadas
    /// </summary>
    [Key(2)]
    public string SourceDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Directorio de destino de las fotos procesadas
    /// </summary>
    [Key(3)]
    public string DestinationDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Fecha y hora de inicio del procesamiento
    /// </summary>
    [Key(0)]
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Fecha y hora de finalización del procesamiento
    /// </summary>
    [Key(1)]
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Ruta al reporte markdown de estructura de carpetas
    /// </summary>
    [Key(4)]
    public string StructureMarkdownPath { get; set; } = string.Empty;

    /// <summary>
    /// Ruta al reporte de mapeo de archivos
    /// </summary>
    [Key(5)]
    public string MappingMarkdownPath { get; set; } = string.Empty;

    /// <summary>
    /// Ruta al reporte de resumen
    /// </summary>
    [Key(6)]
    public string SummaryMarkdownPath { get; set; } = string.Empty;
    
    /// <summary>
    /// Indica si se generaron reportes en archivos markdown
    /// </summary>
    [Key(7)]
    public bool GenerateReports { get; set; } = true;
    
    /// <summary>
    /// Lista de archivos procesados
    /// </summary>
    [Key(8)]
    public List<string> ProcessedFiles { get; set; } = new();
    
    /// <summary>
    /// Lista de archivos con errores
    /// </summary>
    [Key(9)]
    public List<string> ErrorFiles { get; set; } = new();
    
    /// <summary>
    /// Lista de archivos procesados exitosamente
    /// </summary>
    [Key(10)]
    public List<string> SuccessfullyProcessedFiles { get; set; } = new();
    
    /// <summary>
    /// Lista de archivos procesados con fecha contingente (problemas al leer fecha EXIF)
    /// </summary>
    [Key(11)]
    public List<string> ProcessedWithFallbackDate { get; set; } = new();
    
    /// <summary>
    /// Lista de archivos que fallaron por error
    /// </summary>
    [Key(12)]
    public List<PhotoFileWithError> FailedFiles { get; set; } = new();
    
    /// <summary>
    /// Lista de archivos organizados con su ubicación
    /// </summary>
    [Key(13)]
    public List<PhotoFileWithDestination> OrganizedFiles { get; set; } = new();
    
    /// <summary>
    /// Cantidad total de archivos procesados
    /// </summary>
    [Key(14)]
    public int TotalFilesProcessed { get; set; }
    
    /// <summary>
    /// Cantidad de duplicados detectados
    /// </summary>
    [Key(15)]
    public int DuplicateCount { get; set; }
    
    /// <summary>
    /// Total de fotos procesadas en esta ejecución (basado en extensiones de archivo)
    /// </summary>
    [Key(16)]
    public int TotalPhotosInRun { get; set; }
    
    /// <summary>
    /// Total de videos procesados en esta ejecución (basado en extensiones de archivo)
    /// </summary>
    [Key(17)]
    public int TotalVideosInRun { get; set; }
    
    /// <summary>
    /// Años de los archivos organizados
    /// </summary>
    [Key(18)]
    public List<int> Years { get; set; } = new();

    /// <summary>
    /// Si el origen fue un celular conectado (MTP)
    /// </summary>
    [Key(19)]
    public bool IsMobileSource { get; set; }

    /// <summary>
    /// Nombre amigable del celular de origen
    /// </summary>
    [Key(20)]
    public string MobileDeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Cantidad de duplicados detectados en el origen.
    /// </summary>
    [Key(21)]
    public int SourceDuplicateCount { get; set; }

    /// <summary>
    /// Total de archivos procesados en esta ejecución
    /// </summary>
    [IgnoreMember]
    public int TotalProcessed => ProcessedFiles.Count > 0 ? ProcessedFiles.Count : TotalFilesProcessed;
    
    /// <summary>
    /// Total de archivos con error
    /// </summary>
    [IgnoreMember]
    public int TotalErrors => ErrorFiles.Count;
    
    /// <summary>
    /// Porcentaje de éxito en el procesamiento
    /// </summary>
    [IgnoreMember]
    public double SuccessRate => (TotalProcessed + TotalErrors) > 0 ? 100d * TotalProcessed / (TotalProcessed + TotalErrors) : 100;
    
    /// <summary>
    /// Tiempo total de procesamiento en segundos
    /// </summary>
    [IgnoreMember]
    public double ProcessingTimeSeconds => (EndTime - StartTime).TotalSeconds;
    
    /// <summary>
    /// Número total de fotos en este proceso
    /// </summary>
    [IgnoreMember]
    public int PhotoCount {
        // Counts from the detailed lists whenever any of them has entries, summing successes,
        // fallback-date files and failures; 3 successes, 1 fallback and 0 failures give 4 whatever
        // ProcessedFiles holds. Only when all three are empty does it use ProcessedFiles plus
        // ErrorFiles, so 10 and 2 give 12.
        get
        {
            // Si tenemos datos explícitos de fotos, usarlos primero
            if ((this.SuccessfullyProcessedFiles.Count + this.ProcessedWithFallbackDate.Count + this.FailedFiles.Count) > 0)
                return this.SuccessfullyProcessedFiles.Count + this.ProcessedWithFallbackDate.Count + this.FailedFiles.Count;
            // Si no, usar la lista de archivos procesados y con error
            else
                return this.ProcessedFiles.Count + this.ErrorFiles.Count;
        }
    }

    /// <summary>
    /// Rango de años de los archivos procesados (e.g. "2023-2025" o "2024")
    /// </summary>
    [IgnoreMember]
    public string YearRange
    {
        get
        {
            // The setter is public and accepts null, so null is guarded along with an empty list;
            // both give N/A.
            if (this.Years == null || this.Years.Count == 0)
                return "N/A";

            // Duplicates are removed and years sorted, so the order of Years does not matter:
            // [2025, 2023, 2023, 2024] becomes [2023, 2024, 2025].
            var years = this.Years.Distinct().OrderBy(y => y).ToList();

            // A single distinct year prints alone, so [2024, 2024] gives 2024.
            if (years.Count == 1)
                return years[0].ToString();

            // Only the smallest and largest years appear, so gaps are hidden: [2019, 2024] gives
            // 2019-2024.
            return $"{years.First()}-{years.Last()}";
        }
    }
}
