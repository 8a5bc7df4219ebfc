/*
 * Groups content entries for serialization together, with the ids of the creating and last-writing
 * machines and a schema version.
 */
using System.Collections.Generic;
using MessagePack;

namespace PhotoOrganizer.Core.Models;

[MessagePackObject]
public class LibraryContentShard
{
    /// <summary>
    /// Not enforced by this class; Entries can hold more than this many items.
    /// </summary>
    [IgnoreMember]
    public const int MaxEntriesPerShard = 100;

    [Key(0)]
    public List<LibraryContentEntry> Entries { get; set; } = new();

    /// <summary>
    /// Machine that created this shard file.
    /// </summary>
    [Key(1)]
    public string? CreatedByMachineId { get; set; }

    /// <summary>
    /// Machine that last rewrote this shard.
    /// </summary>
    [Key(2)]
    public string? LastModifiedByMachineId { get; set; }

    /// <summary>
    /// Stays 0 unless a caller sets it.
    /// </summary>
    [Key(3)]
    public int SchemaVersion { get; set; }
}
