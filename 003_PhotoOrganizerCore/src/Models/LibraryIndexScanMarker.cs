/*
 * Persists when a library was last scanned and which machine did it, as a two-field MessagePack
 * object.
 */
using System;
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Persisted per-library marker of when this library's entries were last scanned,
/// and by which machine.
/// </summary>
[MessagePackObject]
public class LibraryIndexScanMarker
{
    [Key(0)]
    public DateTime ScannedAtUtc { get; set; }

    [Key(1)]
    public string? ScannedByMachineId { get; set; }
}
