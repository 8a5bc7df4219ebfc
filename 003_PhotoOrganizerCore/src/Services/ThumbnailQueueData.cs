/*
 * Wraps the list of queued thumbnail media paths in a MessagePack object that stores the list
 * under key 0.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Container for the pending thumbnail queue. A thin wrapper around the list of media paths
/// so the persisted document is not a bare array.
/// </summary>
[MessagePackObject]
public sealed class ThumbnailQueueData
{
    [Key(0)]
    public List<string> MediaPaths { get; set; } = new();
}
