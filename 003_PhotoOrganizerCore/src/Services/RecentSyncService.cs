/*
 * Keeps a saved list of files recently received from a phone, one entry per file path (compared
 * without case), and raises Changed after each change that modifies it. The constructor reads the
 * list once, from the current file or an older-extension file, and rewrites month segments in
 * stored paths. Each addition prunes entries older than 30 days, then writes the whole list back
 * through the root file service. Load and save failures are swallowed, so the service always
 * starts with at least an empty index.
 */
using System.IO;
using System.Text.Json;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services;

public class RecentSyncService : IRecentSyncService
{
    private const string FileName = "recent_syncs.pxf";
    private const int RetentionDays = 30;

    private readonly IRootPcdtFileService _rootPcdtFileService;
    private readonly string _filePath;
    /// <summary>
    /// The in-memory list that every method reads or changes. Save writes it out as a whole.
    /// </summary>
    private RecentSyncedPhotosIndex _index;

    public event EventHandler? Changed;

    public RecentSyncService(IApplicationDataPathProvider pathProvider)
        : this(pathProvider, null)
    {
    }

    public RecentSyncService(IApplicationDataPathProvider pathProvider, IRootPcdtFileService? rootPcdtFileService)
    {
        _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
        _filePath = pathProvider.GetApplicationDataSubPath(FileName);
        _index = Load();
        // Must run after Load, because it changes and may save the loaded index.
        NormalizeStoredPaths();
    }

    public void Record(string filePath, string fileName, string? thumbPath, string deviceId, long fileSizeBytes, string? libraryId = null)
    {
        // Removes any earlier entry for the same path, so each path has at most one entry, and it
        // holds the latest receive time.
        _index.Entries.RemoveAll(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        _index.Entries.Add(new SyncedPhotoEntry
        {
            FilePath      = filePath,
            FileName      = fileName,
            ThumbPath     = thumbPath,
            ReceivedAtUtc = DateTime.UtcNow,
            DeviceId      = deviceId,
            FileSizeBytes = fileSizeBytes,
            LibraryId     = libraryId,
            Source        = "mobile",
        });
        // Pruning happens before Save, so entries past the retention window are not written out
        // after a record.
        Prune();
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does not prune, so entries past 30 days stay visible until the next Record or AddEntries.
    /// Results are newest first.
    /// </summary>
    public IReadOnlyList<SyncedPhotoEntry> GetSince(DateTime sinceUtc) =>
        _index.Entries
            .Where(e => e.ReceivedAtUtc >= sinceUtc)
            .OrderByDescending(e => e.ReceivedAtUtc)
            .ToList();

    public void RemoveByFilePath(IEnumerable<string> filePaths)
    {
        var set      = new HashSet<string>(filePaths, StringComparer.OrdinalIgnoreCase);
        int removed  = _index.Entries.RemoveAll(e => set.Contains(e.FilePath));
        // Nothing is saved and no event fires when no path matched.
        if (removed == 0) return;
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void AddEntries(IEnumerable<SyncedPhotoEntry> entries)
    {
        // Reuses the input when it is already a list, to avoid enumerating it twice. An empty
        // batch changes nothing and raises no event.
        var list = entries as IList<SyncedPhotoEntry> ?? entries.ToList();
        if (list.Count == 0) return;

        // Remove any pre-existing entries whose path collides with incoming
        var incoming = new HashSet<string>(list.Select(e => e.FilePath), StringComparer.OrdinalIgnoreCase);
        _index.Entries.RemoveAll(e => incoming.Contains(e.FilePath));
        _index.Entries.AddRange(list);
        Prune();
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Prune()
    {
        // With a 30-day window, an entry received 31 days ago falls before the cutoff and is
        // removed.
        var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        _index.Entries.RemoveAll(e => e.ReceivedAtUtc < cutoff);
    }
    private void NormalizeStoredPaths()
    {
        var changed = false;
        var seen    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Walks backwards, so RemoveAt(i) never shifts entries not yet visited. As a result, when
        // paths collide, the entry nearest the end of the list is kept.
        for (var i = _index.Entries.Count - 1; i >= 0; i--)
        {
            var entry      = _index.Entries[i];
            var normalized = MonthFolderHelper.NormalizeMonthSegmentsInPath(entry.FilePath);
            // The ordinal comparison means a change only in letter case still counts as a rewrite.
            if (!string.Equals(normalized, entry.FilePath, StringComparison.Ordinal))
            {
                entry.FilePath = normalized;
                if (entry.ThumbPath is not null)
                    entry.ThumbPath = MonthFolderHelper.NormalizeMonthSegmentsInPath(entry.ThumbPath);
                changed = true;
            }

            // Collapse duplicates that now share the same path after normalization
            if (!seen.Add(entry.FilePath))
            {
                // The seen set ignores case, so paths that now differ only in case are merged as
                // well.
                _index.Entries.RemoveAt(i);
                changed = true;
            }
        }

        if (changed) Save();
    }

    private RecentSyncedPhotosIndex Load()
    {
        // The older-extension file is only tried when the current file is missing, unreadable or
        // reads as null.
        var legacyPath = Path.ChangeExtension(_filePath, ".pcdata");

        foreach (var path in new[] { _filePath, legacyPath })
        {
            if (!File.Exists(path)) continue;
            try
            {
                // The same format value, 13, is passed to Read here and to Write in Save. They
                // must match.
                var index = _rootPcdtFileService
                    .Read<RecentSyncedPhotosIndex>(path, (ushort)13);

                if (index is not null) return index;
            }
            catch
            {
                // Path is broken – try next
            }
        }

        // When no file can be read, an empty index is used. The first Save then creates the file
        // at the current path.
        return new RecentSyncedPhotosIndex();
    }

    private void Save()
    {
        try
        {
            // Always writes to the current path. Write failures are swallowed, so the in-memory
            // changes stand even if they were not saved.
            _rootPcdtFileService.Write(
                _filePath,
                (ushort)13,
                _index);
        }
        catch
        {
        }
    }
}
