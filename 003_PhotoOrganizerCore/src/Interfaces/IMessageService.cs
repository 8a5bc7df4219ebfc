/*
 * Holds the message list: app messages are added one at a time and online ones merged in bulk with
 * a returned count. Read state, removal and the last online fetch time are tracked, and Changed
 * tells listeners to reread Messages and UnreadCount.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Local feed of the app's messages, including online messages synced from the server.
/// </summary>
public interface IMessageService
{
    IReadOnlyList<AppMessage> Messages { get; }
    int UnreadCount { get; }
    DateTime? LastOnlineFetchUtc { get; }
    event EventHandler? Changed;

    void AddMessage(AppMessage message);
    int MergeOnlineMessages(IEnumerable<AppMessage> messages);
    void MarkRead(string id);
    void MarkAllRead();
    void Remove(string id);
    void RemoveRead();
    void Clear();
    void RecordOnlineFetch(DateTime utc);
}
