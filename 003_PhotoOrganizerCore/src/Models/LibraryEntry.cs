/*
 * Defines a registered library with its generated id, display name, root directory, last-used
 * time, folder layout and machine stamps, serialized by MessagePack.
 */
using System;
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Layout has no initializer, so a new entry gets enum value 0, ByDate.
/// </summary>
[MessagePackObject]
public class LibraryEntry
{
    /// <summary>
    /// A new instance gets a fresh GUID as 32 hex digits without hyphens; a deserialized entry
    /// takes its stored id instead.
    /// </summary>
    [Key(0)]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public string DirectoryPath { get; set; } = string.Empty;

    /// <summary>
    /// Stamped with the current UTC time at construction, so an entry that is never updated still
    /// has a value.
    /// </summary>
    [Key(3)]
    public DateTime LastUsedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Directory layout of this library. Defaults to <see cref="LibraryLayout.ByDate"/>.
    /// </summary>
    [Key(4)]
    public LibraryLayout Layout { get; set; }

    /// <summary>
    /// Machine that registered this library entry.
    /// </summary>
    [Key(5)]
    public string? CreatedByMachineId { get; set; }

    /// <summary>
    /// Machine that last modified this library entry.
    /// </summary>
    [Key(6)]
    public string? LastModifiedByMachineId { get; set; }
}
