/*
 * MessagePack records for photos in the synced library, plus string constants naming how each
 * photo arrived; Normalize maps any stored source onto one of those constants.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// A single synced photo in the library.
/// </summary>
[MessagePackObject]
public class SyncedPhotoEntry
{
    [Key(0)] public string FilePath { get; set; } = string.Empty;
    [Key(1)] public string FileName { get; set; } = string.Empty;
    [Key(2)] public string? ThumbPath { get; set; }
    [Key(3)] public DateTime ReceivedAtUtc { get; set; }
    [Key(4)] public string DeviceId { get; set; } = string.Empty;
    [Key(5)] public long FileSizeBytes { get; set; }

    // Null when unknown.
    [Key(6)] public string? LibraryId { get; set; }
    /// <summary>
    /// Null when unknown; read it through SyncedPhotoSource.Normalize to get one of the known
    /// values.
    /// </summary>
    [Key(7)] public string? Source { get; set; }
}

/// <summary>
/// How a photo got into the library.
/// </summary>
public static class SyncedPhotoSource
{
    public const string Mobile = "mobile";
    public const string Import = "import";
    public const string Organize = "organize";
    /// <summary>Legacy source value.</summary>
    public const string Transfer = "transfer";

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "IMPORT" or any unknown text all become
    /// mobile.
    /// </summary>
    public static string Normalize(string? source) =>
        source is Mobile or Import or Organize or Transfer ? source : Mobile;
}
