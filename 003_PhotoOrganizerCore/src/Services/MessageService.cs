/*
 * Local inbox of app and online messages, stored as one MessagesIndex in messages.pxf (PCDT type
 * MessagesIndex) under the application data directory. The file is read on first use and read
 * again whenever its write time changes, since another process (the agent) may write it too. All
 * state sits behind one lock; each change is saved at once and then Changed fires outside the lock.
 * Messages are listed newest first.
 */
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services;

public class MessageService : IMessageService
{
    private const string FileName = "messages.pxf";

    private readonly IRootPcdtFileService _rootPcdtFileService;
    private readonly ILogger<MessageService>? _logger;
    private readonly string _filePath;
    private readonly object _gate = new();

    private MessagesIndex? _index;
    /// <summary>Write time of the file when it was last read or written; a different value means
    /// someone else wrote it.</summary>
    private DateTime _loadedWriteTimeUtc;
    /// <summary>Newest-first copy handed out by Messages, rebuilt lazily after each change.</summary>
    private IReadOnlyList<AppMessage>? _snapshot;

    public event EventHandler? Changed;

    public MessageService(
        IApplicationDataPathProvider pathProvider,
        IRootPcdtFileService? rootPcdtFileService = null,
        ILogger<MessageService>? logger = null)
    {
        _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
        _logger = logger;
        _filePath = pathProvider.GetApplicationDataSubPath(FileName);
    }

    public IReadOnlyList<AppMessage> Messages
    {
        get
        {
            lock (_gate)
            {
                var index = EnsureLoaded();
                return _snapshot ??= index.Messages.OrderByDescending(m => m.CreatedUtc).ToList();
            }
        }
    }

    public int UnreadCount
    {
        get { lock (_gate) return EnsureLoaded().Messages.Count(m => !m.IsRead); }
    }

    public DateTime? LastOnlineFetchUtc
    {
        get { lock (_gate) return EnsureLoaded().LastOnlineFetchUtc; }
    }

    public void AddMessage(AppMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (string.IsNullOrWhiteSpace(message.Id)) message.Id = Guid.NewGuid().ToString("N");
        if (message.CreatedUtc == default) message.CreatedUtc = DateTime.UtcNow;

        // A message with a known id replaces the earlier one.
        Mutate(index =>
        {
            index.Messages.RemoveAll(m => SameId(m, message.Id));
            index.Messages.Add(message);
            return true;
        });
    }

    /// <summary>Adds the online messages whose id is not stored yet and returns how many were
    /// added; known ids keep their local state (read flag included).</summary>
    public int MergeOnlineMessages(IEnumerable<AppMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        var added = 0;
        Mutate(index =>
        {
            var known = new HashSet<string>(index.Messages.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var message in messages)
            {
                if (message is null || string.IsNullOrWhiteSpace(message.Id) || !known.Add(message.Id)) continue;
                message.Source = MessageSource.Online;
                if (message.CreatedUtc == default) message.CreatedUtc = DateTime.UtcNow;
                index.Messages.Add(message);
                added++;
            }
            return added > 0;
        });
        return added;
    }

    public void MarkRead(string id) => Mutate(index =>
    {
        var changed = false;
        foreach (var m in index.Messages.Where(m => !m.IsRead && SameId(m, id)))
        {
            m.IsRead = true;
            changed = true;
        }
        return changed;
    });

    public void MarkAllRead() => Mutate(index =>
    {
        var changed = false;
        foreach (var m in index.Messages.Where(m => !m.IsRead))
        {
            m.IsRead = true;
            changed = true;
        }
        return changed;
    });

    public void Remove(string id) => Mutate(index => index.Messages.RemoveAll(m => SameId(m, id)) > 0);

    public void RemoveRead() => Mutate(index => index.Messages.RemoveAll(m => m.IsRead) > 0);

    public void Clear() => Mutate(index =>
    {
        if (index.Messages.Count == 0) return false;
        index.Messages.Clear();
        return true;
    });

    public void RecordOnlineFetch(DateTime utc) => Mutate(index =>
    {
        index.LastOnlineFetchUtc = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc;
        return true;
    });

    private static bool SameId(AppMessage message, string id) =>
        string.Equals(message.Id, id, StringComparison.OrdinalIgnoreCase);

    /// <summary>Applies change to the freshly loaded index under the lock; when it reports a
    /// change, saves and raises Changed after the lock is released.</summary>
    private void Mutate(Func<MessagesIndex, bool> change)
    {
        lock (_gate)
        {
            var index = EnsureLoaded();
            if (!change(index)) return;

            _snapshot = null;
            Save(index);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Caller holds the lock.</summary>
    private MessagesIndex EnsureLoaded()
    {
        var writeTime = GetWriteTimeUtc();
        if (_index is not null && writeTime == _loadedWriteTimeUtc) return _index;

        MessagesIndex? loaded = null;
        if (writeTime != default)
        {
            try
            {
                loaded = _rootPcdtFileService.Read<MessagesIndex>(_filePath, RootPcdtFileConstants.FileType.MessagesIndex);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Could not read messages from {Path}", _filePath);
            }
        }

        if (loaded is not null)
        {
            loaded.Messages ??= new List<AppMessage>();
            loaded.Messages.RemoveAll(m => m is null);
            if (_index is not null) KeepInstances(_index, loaded);
        }

        // An unreadable file leaves the messages already in memory in place.
        _index = loaded ?? _index ?? new MessagesIndex();
        _loadedWriteTimeUtc = writeTime;
        _snapshot = null;
        return _index;
    }

    /// <summary>Callers hold on to message objects (rows pooled by id read IsRead from them), so a
    /// reread keeps the instances it already had and only takes their read flag from disk.</summary>
    private static void KeepInstances(MessagesIndex current, MessagesIndex loaded)
    {
        var byId = new Dictionary<string, AppMessage>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in current.Messages) byId.TryAdd(m.Id, m);
        for (var i = 0; i < loaded.Messages.Count; i++)
        {
            if (!byId.TryGetValue(loaded.Messages[i].Id, out var existing)) continue;
            existing.IsRead = loaded.Messages[i].IsRead;
            loaded.Messages[i] = existing;
        }
    }

    private void Save(MessagesIndex index)
    {
        try
        {
            _rootPcdtFileService.Write(_filePath, RootPcdtFileConstants.FileType.MessagesIndex, index);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not save messages to {Path}", _filePath);
        }
        _loadedWriteTimeUtc = GetWriteTimeUtc();
    }

    /// <summary>default when the file does not exist.</summary>
    private DateTime GetWriteTimeUtc()
    {
        try
        {
            return File.Exists(_filePath) ? File.GetLastWriteTimeUtc(_filePath) : default;
        }
        catch
        {
            return default;
        }
    }
}
