/*
 * MessagePack-serialized list of registered libraries with an optional default library id.
 */
using System.Collections.Generic;
using MessagePack;

namespace PhotoOrganizer.Core.Models;

[MessagePackObject]
public class LibrariesIndex
{
    [Key(0)]
    public List<LibraryEntry> Libraries { get; set; } = new();

    [Key(1)]
    public string? DefaultLibraryId { get; set; }
}
