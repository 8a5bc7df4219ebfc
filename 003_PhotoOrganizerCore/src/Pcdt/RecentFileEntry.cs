/*
 * One file path with the time it was opened, serialized by key position.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Pcdt;

[MessagePackObject]
public class RecentFileEntry
{
    [Key(0)]
    public string FullPath { get; set; } = string.Empty;

    [Key(1)]
    public DateTimeOffset OpenedAt { get; set; }
}
