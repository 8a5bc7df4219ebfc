/*
 * Accumulates per-library totals for runs, media, time and errors, plus the years seen, and
 * derives display values that are computed on read and not serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;

namespace PhotoOrganizer.Core.Models;

[MessagePackObject]
public class LibraryStatistics
{
    [Key(0)]
    public string LibraryId { get; set; } = string.Empty;

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public long TotalPhotosProcessed { get; set; }

    [Key(3)]
    public long TotalVideosProcessed { get; set; }

    [Key(4)]
    public int TotalRuns { get; set; }

    [Key(5)]
    public double TotalProcessingTimeSeconds { get; set; }

    [Key(6)]
    public long TotalErrors { get; set; }

    [Key(7)]
    public DateTime FirstRunDate { get; set; }

    [Key(8)]
    public DateTime LastRunDate { get; set; }

    [Key(9)]
    public List<int> Years { get; set; } = new();

    [Key(10)]
    public string? CreatedByMachineId { get; set; }

    [Key(11)]
    public string? LastModifiedByMachineId { get; set; }

    /// <summary>
    /// Recomputed from the two stored totals on every read.
    /// </summary>
    [IgnoreMember]
    public long TotalMediaProcessed => TotalPhotosProcessed + TotalVideosProcessed;

    /// <summary>
    /// Returns N/A for an empty list, the single value for one element, otherwise min-max ignoring
    /// order and gaps: [2021, 2019, 2023] gives 2019-2023, while [2020, 2020] gives 2020-2020.
    /// </summary>
    [IgnoreMember]
    public string YearRange
    {
        get
        {
            if (!Years.Any())
                return "N/A";

            if (Years.Count == 1)
                return Years[0].ToString();

            var minYear = Years.Min();
            var maxYear = Years.Max();
            return $"{minYear}-{maxYear}";
        }
    }

    /// <summary>
    /// Ignores duplicates, so [2020, 2020, 2021] gives 2.
    /// </summary>
    [IgnoreMember]
    public int UniqueYearsCount => Years.Distinct().Count();
}
