/*
 * MessagePack store of app messages, with the UTC time of the last successful online fetch in slot
 * 1.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

[MessagePackObject]
public class MessagesIndex
{
    [Key(0)]
    public List<AppMessage> Messages { get; set; } = new();

    /// <summary>
    /// Time of the last successful online fetch of messages. Null means never checked.
    /// </summary>
    [Key(1)]
    public DateTime? LastOnlineFetchUtc { get; set; }
}
