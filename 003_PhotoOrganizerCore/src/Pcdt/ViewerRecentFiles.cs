/*
 * MessagePack value holding two lists of file entries; integer keys fix each list's position.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Pcdt;

[MessagePackObject]
public class ViewerRecentFiles
{
    [Key(0)]
    public List<RecentFileEntry> SessionFiles { get; set; } = [];

    [Key(1)]
    public List<RecentFileEntry> RecentFiles { get; set; } = [];
}
