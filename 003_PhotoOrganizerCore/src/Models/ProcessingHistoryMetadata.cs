namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Canonical metadata for a photo organization processing session.
/// </summary>
public sealed class ProcessingHistoryMetadata
{
    /// <summary>
    /// Source directory for the processed photos.
    /// </summary>
    public string SourceDirectory { get; init; } = string.Empty;

    /// <summary>
    /// Destination directory for the processed photos.
    /// </summary>
    public string DestinationDirectory { get; init; } = string.Empty;

    /// <summary>
    /// Processing start time.
    /// </summary>
    public DateTime StartTime { get; init; }

    /// <summary>
    /// Processing end time.
    /// </summary>
    public DateTime EndTime { get; init; }

    /// <summary>
    /// Total photos in this processing session.
    /// </summary>
    public int PhotoCount { get; init; }

    /// <summary>
    /// Total videos in this processing session.
    /// </summary>
    public int VideoCount { get; init; }

    /// <summary>
    /// Total photos processed in this run, based on file extensions.
    /// </summary>
    public int TotalPhotosInRun { get; init; }

    /// <summary>
    /// Total videos processed in this run, based on file extensions.
    /// </summary>
    public int TotalVideosInRun { get; init; }

    /// <summary>
    /// Number of duplicated files detected.
    /// </summary>
    public int DuplicateCount { get; init; }

    /// <summary>
    /// Years represented in the organized files.
    /// </summary>
    public IReadOnlyList<int> Years { get; init; } = [];

    /// <summary>
    /// Whether the source was a connected mobile device.
    /// </summary>
    public bool IsMobileSource { get; init; }

    /// <summary>
    /// Friendly name for the connected mobile device, when available.
    /// </summary>
    public string MobileDeviceName { get; init; } = string.Empty;
}
