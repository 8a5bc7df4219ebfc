/*
 * MessagePack wrapper holding the synced-photo entries in slot 0, starting as an empty list.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Persisted index of recently synced photos.
/// </summary>
[MessagePackObject]
public class RecentSyncedPhotosIndex
{
    [Key(0)]
    public List<SyncedPhotoEntry> Entries { get; set; } = new();
}
