/*
 * Records one indexed library file with its date, size, media kind, deletion flag and verification
 * state, serialized by MessagePack under fixed integer keys.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// One file recorded in a library's content index.
/// </summary>
[MessagePackObject]
public class LibraryContentEntry
{
    /// <summary>
    /// MessagePack reads these members by key position, so renumbering or reusing a key breaks
    /// reading data already stored.
    /// </summary>
    [Key(0)]
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Bare file name, no path.
    /// </summary>
    [Key(1)]
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Nothing here enforces DateTimeKind.Utc; callers must supply UTC values.
    /// </summary>
    [Key(2)]
    public System.DateTime TakenDateUtc { get; set; }

    [Key(3)]
    public string? ThumbPath { get; set; }

    [Key(4)]
    public long FileSizeBytes { get; set; }

    [Key(5)]
    public bool IsVideo { get; set; }

    [Key(6)]
    public bool Deleted { get; set; }

    /// <summary>
    /// True once an import verification pass has confirmed this file exists in the library.
    /// Lets subsequent verification runs skip already-vetted files instead of re-comparing them.
    /// </summary>
    [Key(7)]
    public bool VerifiedWithSource { get; set; }

    /// <summary>
    /// Checksum of the file's content when it was last verified against its source.
    /// </summary>
    [Key(8)]
    public string? Checksum { get; set; }
}
