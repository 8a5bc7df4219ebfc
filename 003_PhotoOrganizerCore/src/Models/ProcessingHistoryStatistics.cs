/*
 * Flattened snapshot of a processing history for status responses, serialized with MessagePack; it
 * stores the counters plus values already computed, such as TotalProcessed, SuccessRate,
 * PhotoCount and YearRange, but no per-file lists.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Lightweight processing history metadata used in status responses.
/// Does not include per-file path lists.
/// </summary>
[MessagePackObject]
public sealed class ProcessingHistoryStatistics
{
    /// <summary>
    /// Key numbers here differ from ProcessingHistory (TotalFilesProcessed is slot 8 here and 14
    /// there), so bytes of one type cannot be read as the other, and renumbering a key breaks data
    /// already serialized.
    /// </summary>
    [Key(0)] public DateTime StartTime { get; set; }
    [Key(1)] public DateTime EndTime { get; set; }
    [Key(2)] public string SourceDirectory { get; set; } = string.Empty;
    [Key(3)] public string DestinationDirectory { get; set; } = string.Empty;
    [Key(4)] public string StructureMarkdownPath { get; set; } = string.Empty;
    [Key(5)] public string MappingMarkdownPath { get; set; } = string.Empty;
    [Key(6)] public string SummaryMarkdownPath { get; set; } = string.Empty;
    [Key(7)] public bool GenerateReports { get; set; }
    [Key(8)] public int TotalFilesProcessed { get; set; }
    [Key(9)] public int TotalProcessed { get; set; }
    [Key(10)] public int TotalErrors { get; set; }
    [Key(11)] public double SuccessRate { get; set; }
    [Key(12)] public double ProcessingTimeSeconds { get; set; }
    [Key(13)] public int DuplicateCount { get; set; }
    [Key(14)] public int TotalPhotosInRun { get; set; }
    [Key(15)] public int TotalVideosInRun { get; set; }
    [Key(16)] public int PhotoCount { get; set; }
    [Key(17)] public List<int> Years { get; set; } = new();
    [Key(18)] public string YearRange { get; set; } = string.Empty;
    [Key(19)] public bool IsMobileSource { get; set; }
    [Key(20)] public string MobileDeviceName { get; set; } = string.Empty;
    [Key(21)] public int SourceDuplicateCount { get; set; }
}
