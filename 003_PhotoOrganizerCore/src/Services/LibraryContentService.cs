/*
 * Maintains, per library, a media index stored as month-bucketed shard files in a hidden folder
 * under the library, plus a lazily built in-memory map keyed by normalized path. ScanLibraryAsync
 * walks the library, builds entries for media it has not seen and passes them in batches to
 * AddEntries, which appends them to shards of at most 100 rows per local month and updates the
 * map. Soft delete, restore, purge, verification and thumbnail repair rewrite only the shards
 * holding matching rows, then mirror the change into the map when it is loaded. A gated repair
 * pass runs once per process per library, in a fixed order: schema migration, month-folder
 * renames, path normalization, deduplication, then path-derived dates. Every persisted change
 * raises Changed and, when a stats service is present, sends photo, video and year deltas.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// All state is per library, kept in three concurrent dictionaries keyed case-insensitively by the
/// library path; shard contents live only on disk and in the cached maps.
/// </summary>
public class LibraryContentService : ILibraryContentService
{
    private const string IndexFolderName = "library_index";
    /// <summary>
    /// The index directory is always &lt;library&gt;/.pixfolia/library_index;
    /// LibraryRootForShardFile depends on this exact two-level depth.
    /// </summary>
    private const string LocalHistoryFolder = ".pixfolia";
    /// <summary>
    /// Written only at the end of a scan that runs to completion; its presence is what HasIndex
    /// reports.
    /// </summary>
    private const string ScanCompleteMarkerName = "_last_full_scan.pxf";
    /// <summary>
    /// Written before any scan work and deleted only after the completion marker, so if it is still
    /// on disk, a scan was cancelled, threw or never ended.
    /// </summary>
    private const string ScanInProgressMarkerName = "_scan_in_progress.pxf";
    /// <summary>
    /// These three names are still accepted by HasIndex and are deleted after every completed scan.
    /// </summary>
    private const string LegacyScanCompleteMarkerName = "_scanned.pxf";
    private const string LegacyPlainTextMarkerName = "_scanned.marker";
    private const string LegacyPcdataMarkerName = "_scanned.pcdata";
    /// <summary>
    /// Groups are year, month and a three-digit chunk; for example "2023-07_002.pxf" gives year
    /// 2023, month 7, chunk 2.
    /// </summary>
    private static readonly Regex ShardNamePattern = new(@"^(\d{4})-(\d{2})_(\d{3})\.pxf$", RegexOptions.Compiled);
    private static readonly Regex LegacyShardNamePattern = new(@"^(\d{4})-(\d{2})_(\d{3})\.pcdata$", RegexOptions.Compiled);
    /// <summary>
    /// Tested against the name without extension and accepts any number of chunk digits, so
    /// "2023-07_1000" passes this filter although ShardNamePattern would not match
    /// "2023-07_1000.pxf".
    /// </summary>
    private static readonly Regex ShardFileNamePattern = new(@"^\d{4}-\d{2}_\d+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Scanned files are persisted and reported in groups of this size, and enumeration progress is
    /// reported at every multiple of it.
    /// </summary>
    private const int ScanBatchSize = 50;
    /// <summary>
    /// Stamped on every shard written through StoredShardCopy and built into the migration marker
    /// name, so raising it makes MigrateShardSchemas run again for every library.
    /// </summary>
    internal const int CurrentShardSchemaVersion = 1;
    private const string ShardSchemaMarkerPrefix = "_schema_v";
    private const string ShardSchemaMarkerSuffix = ".marker";
    private const string WallClockMarkerName = "_wallclock_dates_v1.marker";
    /// <summary>
    /// Scan markers and content shards are written under distinct schema ids; every read passes the
    /// same id that the matching write used.
    /// </summary>
    private const ushort ScanMarkerSchemaId = 15;
    private const ushort ContentShardSchemaId = 14;

    // Serializes the one-shot index repairs (schema migration, month-folder renames,
    // path normalization, duplicate entries, dated paths) per library, so concurrent
    // first-page loads of the same library cannot perform each repair twice. Owned by
    // this service because the repairs rewrite the persisted shard files.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _repairGates =
        new(StringComparer.OrdinalIgnoreCase);

    // One-shot session gate for the index repairs: shards are rewritten at most
    // once per process per library.
    private readonly ConcurrentDictionary<string, byte> _pathDatesRepaired =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IRootPcdtFileService _rootPcdtFileService;
    private readonly IMediaProcessor _mediaProcessor;
    private readonly IMediaThumbnailGenerator _thumbnailGenerator;
    /// <summary>
    /// The stats sync, machine identity and logger are optional; every use goes through a
    /// null-conditional call.
    /// </summary>
    private readonly ILibraryStatsSyncService? _statsSync;
    private readonly IMachineIdentityService? _machineIdentity;
    private readonly ILogger<LibraryContentService>? _logger;

    // Per-library in-memory index keyed by path. One cache per library, so the same
    // path in two libraries never collides. Warmed by the background scan, mutated
    // by Add/Remove after their append/rewrite, and dropped only when the index
    // directory is removed.
    private readonly ConcurrentDictionary<string, Lazy<Dictionary<string, LibraryContentEntry>>> _indexCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Carries no details, so handlers must query again; raised only after shards have been
    /// rewritten.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Convenience overload; passing null for the root file service makes the main constructor
    /// create a RootPcdtFileService.
    /// </summary>
    public LibraryContentService(
        IMediaProcessor mediaProcessor,
        IMediaThumbnailGenerator thumbnailGenerator)
        : this(mediaProcessor, thumbnailGenerator, null)
    {
    }

    public LibraryContentService(
        IMediaProcessor mediaProcessor,
        IMediaThumbnailGenerator thumbnailGenerator,
        IRootPcdtFileService? rootPcdtFileService,
        ILibraryStatsSyncService? statsSync = null,
        IMachineIdentityService? machineIdentity = null,
        ILogger<LibraryContentService>? logger = null)
    {
        _mediaProcessor = mediaProcessor;
        _thumbnailGenerator = thumbnailGenerator;
        // A missing root file service is replaced with a RootPcdtFileService, so every shard and
        // marker read or write has a service to go through.
        _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
        _statsSync = statsSync;
        _machineIdentity = machineIdentity;
        _logger = logger;
    }

    /// <summary>
    /// The first call for a library reads every shard and groups rows by normalized path, keeping
    /// one winner per key. ExecutionAndPublication ensures only one thread builds the map, even
    /// when several pages load at once. Later calls return that same map and ignore indexDir,
    /// because the Lazy is keyed by the library path alone.
    /// </summary>
    private Dictionary<string, LibraryContentEntry> CacheFor(string libraryDirectoryPath, string indexDir)
    {
        var lazy = _indexCache.GetOrAdd(libraryDirectoryPath, _ => new Lazy<Dictionary<string, LibraryContentEntry>>(
            () => EnumerateIndexEntries(indexDir)
                .GroupBy(e => NormalizeIndexPath(e.FilePath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => PickWinningVariant(g), StringComparer.OrdinalIgnoreCase),
            LazyThreadSafetyMode.ExecutionAndPublication));
        try { return lazy.Value; }
        catch
        {
            _indexCache.TryRemove(KeyValuePair.Create(libraryDirectoryPath, lazy));
            throw;
        }
    }

    /// <summary>
    /// Returns a map only if one has already been built; it never starts a load, so the mirror
    /// steps leave a cold library cold and the next CacheFor reads the rewritten shards.
    /// </summary>
    private bool TryGetLoadedCache(string libraryDirectoryPath, [NotNullWhen(true)] out Dictionary<string, LibraryContentEntry>? cache)
    {
        cache = null;
        if (_indexCache.TryGetValue(libraryDirectoryPath, out var lazy) && lazy.IsValueCreated)
            return (cache = lazy.Value) != null;
        return false;
    }

    private static string GetIndexDirectory(string libraryDirectoryPath)
        => Path.Combine(libraryDirectoryPath, LocalHistoryFolder, IndexFolderName);

    private static string GetScanMarkerPath(string libraryDirectoryPath)
        => Path.Combine(GetIndexDirectory(libraryDirectoryPath), ScanCompleteMarkerName);

    private static string GetScanInProgressMarkerPath(string libraryDirectoryPath)
        => Path.Combine(GetIndexDirectory(libraryDirectoryPath), ScanInProgressMarkerName);

    /// <summary>
    /// Lazy iterator; each caller walks the three marker paths in the same fixed order.
    /// </summary>
    private static IEnumerable<string> GetLegacyMarkerPaths(string libraryDirectoryPath)
    {
        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        yield return Path.Combine(indexDir, LegacyScanCompleteMarkerName);
        yield return Path.Combine(indexDir, LegacyPlainTextMarkerName);
        yield return Path.Combine(indexDir, LegacyPcdataMarkerName);
    }

    /// <summary>
    /// A shard folder without any completion marker counts as no index, so a library whose first
    /// scan never finished is scanned again.
    /// </summary>
    public bool HasIndex(string libraryDirectoryPath)
        => File.Exists(GetScanMarkerPath(libraryDirectoryPath))
           || GetLegacyMarkerPaths(libraryDirectoryPath).Any(File.Exists);

    public bool HasInterruptedScan(string libraryDirectoryPath)
        => File.Exists(GetScanInProgressMarkerPath(libraryDirectoryPath));

    /// <summary>
    /// Steps run in this order: create the hidden folders, write the in-progress marker, load the
    /// map, run the session repairs, snapshot the known paths, enumerate and add new media, then
    /// write the completion marker and delete the other markers. Cancellation or an exception skips
    /// the last step, so HasInterruptedScan stays true until a later scan completes.
    /// </summary>
    public async Task ScanLibraryAsync(
        string libraryDirectoryPath,
        Action<IReadOnlyList<LibraryContentEntry>>? onBatch,
        CancellationToken cancellationToken,
        PhotoCleaner.Core.Helpers.PauseToken pauseToken,
        Action<LibraryContentEntry>? onIndexed,
        Action<int>? onEnumerated = null)
    {
        var scanWatch = Stopwatch.StartNew();
        _logger?.LogDebug("Library scan starting: {LibraryPath}", libraryDirectoryPath);

        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        InternalFolderHelper.EnsureHiddenDirectory(Path.Combine(libraryDirectoryPath, LocalHistoryFolder));
        InternalFolderHelper.EnsureHiddenDirectory(indexDir);
        var inProgressPath = GetScanInProgressMarkerPath(libraryDirectoryPath);
        // Written before the map load and the repairs, so a crash in either one still leaves the
        // scan marked as interrupted.
        _rootPcdtFileService.Write(inProgressPath, ScanMarkerSchemaId, new LibraryIndexScanMarker
        {
            ScannedAtUtc = DateTime.UtcNow,
            ScannedByMachineId = CurrentMachineId
        });
        InternalFolderHelper.MarkHidden(inProgressPath);

        // Loading the map before the repairs lets each repair mirror its rewrites into the loaded
        // map through TryGetLoadedCache, so the scan compares against repaired keys.
        var index = CacheFor(libraryDirectoryPath, indexDir);
        RunIndexRepairs(libraryDirectoryPath, indexDir);
        var primedMs = scanWatch.ElapsedMilliseconds;
        HashSet<string> existingPaths;
        // The copy is taken under the map lock so the loop can test membership without holding the
        // lock while AddEntries changes the map. Add also marks each path as seen, so a path
        // listed twice is only processed once.
        lock (index) existingPaths = new HashSet<string>(index.Keys, StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(libraryDirectoryPath))
        {
            // Entries with the Hidden attribute are skipped, which keeps the hidden .pixfolia
            // folder and its shards out of the walk; the internal-folder check below still applies
            // to everything else.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.Hidden
            };

            var batch = new List<LibraryContentEntry>();
            var seen = 0;
            var added = 0;
            foreach (var filePath in Directory.EnumerateFiles(libraryDirectoryPath, "*.*", options))
            {
                // The token is checked once per file, and the pause wait observes it too, so a
                // paused scan can still be cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                await pauseToken.WaitWhilePausedAsync(cancellationToken);

                if (InternalFolderHelper.IsInInternalFolder(filePath, libraryDirectoryPath))
                    continue;

                // Example with 120 counted files: progress is reported at 50 and 100 here, and the
                // final 120 is reported after the loop.
                if (++seen % ScanBatchSize == 0) onEnumerated?.Invoke(seen);

                // Already-indexed files cost one hash lookup only.
                if (!existingPaths.Add(filePath))
                    continue;

                if (!_mediaProcessor.IsMedia(filePath))
                    continue;

                long size = 0;
                // If the size cannot be read, the entry is kept with a size of 0 instead of being
                // dropped.
                try { size = new FileInfo(filePath).Length; } catch { }

                DateTime taken;
                // Date precedence: embedded metadata, then the file's last write time in UTC; if
                // either call throws, the current UTC time is used, so every entry gets some date.
                try { taken = _mediaProcessor.ExtractDateTaken(filePath) ?? File.GetLastWriteTimeUtc(filePath); }
                catch { taken = DateTime.UtcNow; }

                string? thumbPath;
                // Only cancellation propagates; any other thumbnail failure leaves ThumbPath null,
                // and RepairThumbnailsAsync can fill it later.
                try { thumbPath = await _thumbnailGenerator.EnsureThumbnailAsync(filePath, cancellationToken); }
                catch (OperationCanceledException) { throw; }
                catch { thumbPath = null; }

                var entry = new LibraryContentEntry
                {
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath),
                    TakenDateUtc = taken.Kind == DateTimeKind.Utc ? taken : taken.ToUniversalTime(),
                    ThumbPath = thumbPath,
                    FileSizeBytes = size,
                    IsVideo = _mediaProcessor.IsVideo(filePath)
                };

                batch.Add(entry);
                added++;
                // Raised for each entry before it is persisted; the entry only reaches the shards
                // with the next batch flush.
                onIndexed?.Invoke(entry);
                if (batch.Count >= ScanBatchSize)
                {
                    // Persisting before onBatch means a consumer that queries the index from
                    // inside the callback already sees this batch. AddEntries works on its own
                    // copy of the list, so this batch is not changed by it.
                    AddEntries(libraryDirectoryPath, batch);
                    // Snapshot the batch: consumers must not see later batches
                    // (or a Clear) through this reference.
                    onBatch?.Invoke(batch.ToList());
                    batch.Clear();
                    // Lets other continuations run between batches of a long scan.
                    await Task.Yield();
                }
            }

            // Flushes the remainder; for example, 120 new files give flushes of 50, 50 and then 20
            // here.
            if (batch.Count > 0)
            {
                AddEntries(libraryDirectoryPath, batch);
                onBatch?.Invoke(batch.ToList());
            }

            // Skipped when the count is an exact multiple of the batch size, because that count
            // was already reported inside the loop.
            if (seen % ScanBatchSize != 0) onEnumerated?.Invoke(seen);

            _logger?.LogDebug(
                "Library scan for {LibraryPath}: index primed in {PrimedMs} ms, enumerated {Seen} files ({Added} new) in {EnumMs} ms",
                libraryDirectoryPath, primedMs, seen, added, scanWatch.ElapsedMilliseconds - primedMs);
        }

        // Also written when the library directory does not exist, so such a library reports
        // HasIndex true with an empty index.
        var markerPath = GetScanMarkerPath(libraryDirectoryPath);
        _rootPcdtFileService.Write(markerPath, ScanMarkerSchemaId, new LibraryIndexScanMarker
        {
            ScannedAtUtc = DateTime.UtcNow,
            ScannedByMachineId = CurrentMachineId
        });
        InternalFolderHelper.MarkHidden(markerPath);
        // Marker cleanup failures are ignored; a leftover in-progress marker only keeps
        // HasInterruptedScan true.
        try { File.Delete(inProgressPath); } catch { }
        foreach (var legacy in GetLegacyMarkerPaths(libraryDirectoryPath))
            try { File.Delete(legacy); } catch { }
        _logger?.LogDebug("Library scan completed for {LibraryPath} in {ElapsedMs} ms", libraryDirectoryPath, scanWatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Only paths missing from the map are appended and counted. Known live rows are returned but
    /// not written again, and known soft-deleted rows are dropped from the result without being
    /// revived. Example: A is new, B is indexed and live, C is indexed and deleted; A is appended,
    /// [A, B] is returned and the stats delta counts only A.
    /// </summary>
    public IReadOnlyList<LibraryContentEntry> AddEntries(string libraryDirectoryPath, IEnumerable<LibraryContentEntry> entries)
    {
        var batch = entries.ToList();
        if (batch.Count == 0)
            return batch;

        var indexDir = GetIndexDirectory(libraryDirectoryPath);

        // A vanished index directory invalidates any cached contents.
        if (!Directory.Exists(indexDir)) _indexCache.TryRemove(libraryDirectoryPath, out _);

        InternalFolderHelper.EnsureHiddenDirectory(Path.Combine(libraryDirectoryPath, LocalHistoryFolder));
        InternalFolderHelper.EnsureHiddenDirectory(indexDir);

        var index = CacheFor(libraryDirectoryPath, indexDir);

        var fresh = new List<LibraryContentEntry>();
        // The map object itself is the lock that every reader and writer in this service takes.
        lock (index)
        {
            batch.RemoveAll(e =>
            {
                // The lookup uses the normalized spelling, so "a/b.jpg" and "a\b.jpg" count as the
                // same indexed file.
                if (!index.TryGetValue(NormalizeIndexPath(e.FilePath), out var cached))
                {
                    fresh.Add(e); // new file — the only rows that earn disk appends
                    return false;
                }
                return cached.Deleted; // known soft-deleted file — dropped from the result
            });
        }

        if (fresh.Count == 0)
            return batch;

        // Shards are bucketed by local month. Example: 2024-01-31T23:30Z seen from UTC+2 is local
        // February 1, so it goes to a 2024-02 shard.
        var grouped = fresh.GroupBy(e =>
        {
            var dt = e.TakenDateUtc.ToLocalTime();
            return (dt.Year, dt.Month);
        });

        foreach (var group in grouped)
            AppendToMonth(indexDir, group.Key.Year, group.Key.Month, group.ToList());

        // The map is updated only after every month append has succeeded, so an exception while
        // writing leaves the map without the new rows.
        lock (index)
        {
            foreach (var entry in fresh)
                index[NormalizeIndexPath(entry.FilePath)] = entry;
        }

        Changed?.Invoke(this, EventArgs.Empty);

        // Each distinct local year of the new rows is sent; the stats service receives years that
        // may already be known.
        _statsSync?.ApplyDelta(new LibraryContentDelta
        {
            LibraryDirectoryPath = libraryDirectoryPath,
            PhotosDelta = fresh.Count(e => !e.IsVideo),
            VideosDelta = fresh.Count(e => e.IsVideo),
            YearsToAdd = fresh.Select(e =>
            {
                var dt = e.TakenDateUtc.ToLocalTime();
                return dt.Year;
            }).Distinct().ToList()
        });

        return batch;
    }

    /// <summary>
    /// Lazy and unfiltered: it yields every row of every readable shard, including soft-deleted
    /// rows and repeats of the same path, and skips shards that read as null.
    /// </summary>
    private IEnumerable<LibraryContentEntry> EnumerateIndexEntries(string indexDir)
    {
        if (!Directory.Exists(indexDir))
            yield break;

        foreach (var file in EnumerateShardFiles(indexDir))
        {
            var shard = ReadShard(file);
            if (shard is null)
                continue;

            foreach (var entry in shard.Entries)
                yield return entry;
        }
    }

    /// <summary>
    /// Tops up the highest existing chunk to 100 rows, then writes new consecutive chunks. Example:
    /// chunks 001 and 002 exist and 002 holds 97 rows; 10 new entries put 3 into 002 and 7 into a
    /// new 003.
    /// </summary>
    private void AppendToMonth(string indexDir, int year, int month, List<LibraryContentEntry> newEntries)
    {
        var chunks = ListChunksForMonth(indexDir, year, month);
        var pending = new Queue<LibraryContentEntry>(newEntries);

        if (chunks.Count > 0)
        {
            var lastChunk = chunks[^1];
            var lastPath = GetShardPath(indexDir, year, month, lastChunk);
            var legacyPath = Path.ChangeExtension(lastPath, ".pcdata");
            // The highest chunk may exist only as a .pcdata file; the rows are then read from it
            // and written to the .pxf name.
            var lastFile = File.Exists(lastPath) ? lastPath : legacyPath;
            // A last chunk that reads as null is treated as empty, so the new rows are written
            // into a fresh shard at that path.
            var shard = ReadShard(lastFile) ?? new LibraryContentShard();
            // Capacity is zero or less when the last chunk is already full, and then every row
            // goes to new chunks.
            var capacity = 100 - shard.Entries.Count;
            if (capacity > 0)
            {
                for (var i = 0; i < capacity && pending.Count > 0; i++)
                    shard.Entries.Add(pending.Dequeue());

                WriteShard(lastPath, shard);
                // Removes the .pcdata source only after the .pxf copy has been written.
                if (!string.Equals(lastFile, lastPath, StringComparison.OrdinalIgnoreCase))
                    File.Delete(lastFile);
            }
        }

        // Numbering continues after the highest existing chunk even when the fill above took some
        // rows; for example, with chunk 002 topped up, the overflow starts at 003.
        var nextChunk = chunks.Count > 0 ? chunks[^1] + 1 : 1;
        while (pending.Count > 0)
        {
            var shard = new LibraryContentShard();
            for (var i = 0; i < 100 && pending.Count > 0; i++)
                shard.Entries.Add(pending.Dequeue());

            var path = GetShardPath(indexDir, year, month, nextChunk);
            WriteShard(path, shard);
            nextChunk++;
        }
    }

    /// <summary>
    /// Path-only soft delete: without dates to hint months, every shard is searched. Empty input or
    /// a missing index directory returns before any write or event.
    /// </summary>
    public void RemoveEntries(string libraryDirectoryPath, IEnumerable<string> filePaths)
    {
        var wanted = new HashSet<string>(filePaths.Select(NormalizeIndexPath), StringComparer.OrdinalIgnoreCase);
        if (wanted.Count == 0)
            return;

        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return;

        // A fresh found set is passed only so the sweep can stop once every path has been flagged.
        var removed = MarkDeletedInShards(EnumerateShardFiles(indexDir), wanted, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        SetCacheDeleted(libraryDirectoryPath, removed, deleted: true);
        OnEntriesRemoved(libraryDirectoryPath, indexDir, removed);
    }

    public void RemoveEntries(string libraryDirectoryPath, IEnumerable<LibraryContentEntry> entries)
    {
        // Materialized once, because the entries are read again to build the path set and again to
        // compute month hints.
        var wanted = entries as IList<LibraryContentEntry> ?? entries.ToList();
        if (wanted.Count == 0)
            return;

        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return;

        var wantedPaths = new HashSet<string>(wanted.Select(e => NormalizeIndexPath(e.FilePath)), StringComparer.OrdinalIgnoreCase);
        // Each entry's local month picks the shards to search first; the others are searched only
        // if something is still missing.
        var (hinted, unhinted) = PartitionShardsByDateHint(indexDir, wanted);

        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var removed = MarkDeletedInShards(hinted, wantedPaths, found);

        // Fallback sweep over the remaining shards, only while some wanted
        // entries are still unfound.
        if (found.Count < wantedPaths.Count)
            removed.AddRange(MarkDeletedInShards(unhinted, wantedPaths, found));

        SetCacheDeleted(libraryDirectoryPath, removed, deleted: true);

        OnEntriesRemoved(libraryDirectoryPath, indexDir, removed);
    }

    /// <summary>Mirrors a flag change into the in-memory index; works on loaded and not-yet-loaded caches.</summary>
    private void SetCacheDeleted(string libraryDirectoryPath, List<LibraryContentEntry> entries, bool deleted)
    {
        if (entries.Count == 0 || !_indexCache.TryGetValue(libraryDirectoryPath, out var lazy))
            return;

        if (lazy.IsValueCreated)
        {
            ApplyCacheDeleted(lazy.Value, entries, deleted);
            return;
        }

        try { ApplyCacheDeleted(lazy.Value, entries, deleted); }
        catch { /* next access rebuilds the cache from the shards, which carry the flag */ }
    }

    /// <summary>
    /// Matches by normalized path and changes the cached object, which may be a different instance
    /// from the shard row that was rewritten; paths not in the map are ignored.
    /// </summary>
    private static void ApplyCacheDeleted(Dictionary<string, LibraryContentEntry> index, List<LibraryContentEntry> entries, bool deleted)
    {
        lock (index)
        {
            foreach (var entry in entries)
                if (index.TryGetValue(NormalizeIndexPath(entry.FilePath), out var cached))
                    cached.Deleted = deleted;
        }
    }

    /// <summary>Physically removes entries from the index shards and from the loaded cache.</summary>
    private void PurgeEntries(string libraryDirectoryPath, IEnumerable<LibraryContentEntry> entries)
    {
        var wanted = entries as IList<LibraryContentEntry> ?? entries.ToList();
        if (wanted.Count == 0)
            return;

        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return;

        var wantedPaths = new HashSet<string>(wanted.Select(e => NormalizeIndexPath(e.FilePath)), StringComparer.OrdinalIgnoreCase);
        var (hinted, unhinted) = PartitionShardsByDateHint(indexDir, wanted);
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var removed = RemoveFromShards(hinted, wantedPaths, found);

        if (found.Count < wantedPaths.Count)
            removed.AddRange(RemoveFromShards(unhinted, wantedPaths, found));

        // A cold map is left alone; its first build reads the shards without the purged rows.
        if (removed.Count > 0 && TryGetLoadedCache(libraryDirectoryPath, out var index))
        {
            lock (index)
            {
                foreach (var entry in removed)
                    index.Remove(NormalizeIndexPath(entry.FilePath));
            }
        }

        OnEntriesRemoved(libraryDirectoryPath, indexDir, removed);
    }

    /// <summary>
    /// Splits shard files into those whose filename month is among the entries'
    /// local month buckets (first) and the rest. Entries are bucketed by local
    /// month on append, so the matching shards are searched first.
    /// </summary>
    private (List<string> Hinted, List<string> Unhinted) PartitionShardsByDateHint(
        string indexDir, IEnumerable<LibraryContentEntry> entries)
    {
        var monthKeys = new HashSet<(int Year, int Month)>(entries.Select(e =>
        {
            var dt = e.TakenDateUtc.ToLocalTime();
            return (dt.Year, dt.Month);
        }));

        var hinted = new List<string>();
        var unhinted = new List<string>();
        foreach (var file in EnumerateShardFiles(indexDir))
        {
            var match = ShardNamePattern.Match(Path.GetFileName(file));
            if (!match.Success)
                match = LegacyShardNamePattern.Match(Path.GetFileName(file));

            // The parse cannot fail, because both patterns capture only digit groups.
            if (match.Success && monthKeys.Contains((int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value))))
                hinted.Add(file);
            else
                unhinted.Add(file);
        }
        return (hinted, unhinted);
    }

    /// <summary>
    /// Flag-rewrite sweep behind RemoveEntries: only shards containing a wanted
    /// entry get rewritten; stops once every wanted entry is found.
    /// </summary>
    private List<LibraryContentEntry> MarkDeletedInShards(
        IEnumerable<string> files,
        HashSet<string> wanted,
        HashSet<string> found)
    {
        var removed = new List<LibraryContentEntry>();
        foreach (var file in files)
        {
            // Stops early once every wanted path is flagged; a shard with no hit costs one read
            // and no write.
            if (found.Count == wanted.Count)
                break;

            var shard = ReadShard(file);
            if (shard is null)
                continue;

            var hits = shard.Entries.Where(e => !e.Deleted && wanted.Contains(NormalizeIndexPath(e.FilePath))).ToList();
            if (hits.Count == 0)
                continue;

            foreach (var hit in hits)
            {
                // Flags the row object read from this shard; WriteShard stores a copy with
                // stored-form paths, so these rows keep their local paths for the callers.
                hit.Deleted = true;
                found.Add(NormalizeIndexPath(hit.FilePath));
            }
            WriteShard(file, shard);
            removed.AddRange(hits);
        }
        return removed;
    }

    /// <summary>
    /// Physical-removal sweep behind PurgeEntries: only shards containing a wanted
    /// entry get rewritten; stops once every wanted entry is found.
    /// </summary>
    private List<LibraryContentEntry> RemoveFromShards(
        IEnumerable<string> files,
        HashSet<string> wanted,
        HashSet<string> found)
    {
        var removed = new List<LibraryContentEntry>();
        foreach (var file in files)
        {
            if (found.Count == wanted.Count)
                break;

            var shard = ReadShard(file);
            if (shard is null)
                continue;

            var hits = shard.Entries.Where(e => wanted.Contains(NormalizeIndexPath(e.FilePath))).ToList();
            if (hits.Count == 0)
                continue;

            // Uses the same predicate as the hits query, so the written shard holds exactly the
            // rows that did not match.
            shard.Entries.RemoveAll(e => wanted.Contains(NormalizeIndexPath(e.FilePath)));
            WriteShard(file, shard);
            removed.AddRange(hits);
            foreach (var hit in hits)
                found.Add(NormalizeIndexPath(hit.FilePath));
        }
        return removed;
    }

    /// <summary>
    /// Flags entries as verified against their source with the given checksum. The
    /// flag lives in the monthly shard; the live cache is mirrored only when it is
    /// already loaded, so a cold cache is never force-loaded.
    /// </summary>
    public void MarkVerified(string libraryDirectoryPath, IEnumerable<LibraryVerificationStamp> stamps)
    {
        var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stamp in stamps)
            byPath[NormalizeIndexPath(stamp.FilePath)] = stamp.Checksum;

        if (byPath.Count == 0)
            return;

        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return;

        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in EnumerateShardFiles(indexDir))
        {
            if (found.Count == byPath.Count)
                break;

            var shard = ReadShard(file);
            if (shard is null)
                continue;

            var hits = shard.Entries.Where(e => !e.Deleted && byPath.ContainsKey(NormalizeIndexPath(e.FilePath))).ToList();
            if (hits.Count == 0)
                continue;

            foreach (var hit in hits)
            {
                hit.VerifiedWithSource = true;
                hit.Checksum = byPath[NormalizeIndexPath(hit.FilePath)];
                found.Add(NormalizeIndexPath(hit.FilePath));
            }
            WriteShard(file, shard);
        }

        // Mirror the flag into the live cache only when it is already loaded.
        if (_indexCache.TryGetValue(libraryDirectoryPath, out var lazy) && lazy.IsValueCreated)
        {
            // Locks the same map instance that every other path uses, so this update cannot
            // interleave with cache reads.
            lock (lazy.Value)
            {
                foreach (var path in found)
                {
                    if (lazy.Value.TryGetValue(path, out var entry))
                    {
                        entry.VerifiedWithSource = true;
                        entry.Checksum = byPath[path];
                    }
                }
            }
        }
    }

    /// <summary>Post-removal work shared by the removal paths: broadcast, stats delta, year probes.</summary>
    private void OnEntriesRemoved(
        string libraryDirectoryPath,
        string indexDir,
        List<LibraryContentEntry> removedEntries)
    {
        // Nothing was actually removed: every wanted path was absent from the
        // persisted shards, so nothing is broadcast.
        if (removedEntries.Count == 0)
            return;

        Changed?.Invoke(this, EventArgs.Empty);

        // Only years that lost their last visible entry need a probe — no
        // full-archive GetEntries walk to recompute the year list.
        var removedYears = removedEntries.Select(e =>
        {
            var dt = e.TakenDateUtc.ToLocalTime();
            return dt.Year;
        }).Distinct();

        _statsSync?.ApplyDelta(new LibraryContentDelta
        {
            LibraryDirectoryPath = libraryDirectoryPath,
            PhotosDelta = -removedEntries.Count(e => !e.IsVideo),
            VideosDelta = -removedEntries.Count(e => e.IsVideo),
            YearsToRemove = removedYears.Where(y => !YearHasEntries(libraryDirectoryPath, indexDir, y)).ToList()
        });
    }

    /// <summary>
    /// Year-probe for stats sync after removing entries. Answers from the warm
    /// in-memory index when present; otherwise scans only the year's shards.
    /// </summary>
    private bool YearHasEntries(string libraryDirectoryPath, string indexDir, int year)
    {
        if (TryGetLoadedCache(libraryDirectoryPath, out var cache))
        {
            lock (cache) return cache.Values.Any(e => !e.Deleted && e.TakenDateUtc.ToLocalTime().Year == year);
        }

        var prefix = $"{year:D4}-";
        foreach (var file in EnumerateShardFiles(indexDir))
        {
            if (!Path.GetFileName(file).StartsWith(prefix, StringComparison.Ordinal))
                continue;

            var shard = ReadShard(file);
            if (shard is null)
                continue;

            if (shard.Entries.Any(e => !e.Deleted))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A missing service or an empty id both give null; shards written then carry no machine id.
    /// </summary>
    private string? CurrentMachineId => _machineIdentity?.GetMachineGuid() is { Length: > 0 } id ? id : null;

    /// <summary>
    /// Also changes the caller's shard by setting its provenance fields. Only a stored copy with
    /// stored-form paths is written, so the caller's rows keep local paths. A .pcdata path is
    /// written as the .pxf sibling and the .pcdata file is deleted afterwards.
    /// </summary>
    private void WriteShard(string file, LibraryContentShard shard)
    {
        // Every shard write is by this runtime, so its machine id becomes the
        // last modifier; the creator id is seeded only when missing.
        shard.LastModifiedByMachineId = CurrentMachineId;
        shard.CreatedByMachineId ??= shard.LastModifiedByMachineId;
        var stored = StoredShardCopy(file, shard);
        if (file.EndsWith(".pcdata", StringComparison.OrdinalIgnoreCase))
        {
            var pxfPath = Path.ChangeExtension(file, ".pxf");
            _rootPcdtFileService.Write(pxfPath, ContentShardSchemaId, stored);
            InternalFolderHelper.MarkHidden(pxfPath);
            File.Delete(file);
            return;
        }

        _rootPcdtFileService.Write(file, ContentShardSchemaId, stored);
        InternalFolderHelper.MarkHidden(file);
    }

    /// <summary>
    /// Built from file names only; no shard is read. A month whose shards hold only soft-deleted
    /// rows is still listed. The result has no repeats and is sorted by year, then month.
    /// </summary>
    public IReadOnlyList<(int Year, int Month)> GetIndexedMonths(string libraryDirectoryPath)
    {
        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return Array.Empty<(int Year, int Month)>();

        var months = new HashSet<(int Year, int Month)>();
        foreach (var file in EnumerateShardFiles(indexDir))
        {
            var fileName = Path.GetFileName(file);
            var match = ShardNamePattern.Match(fileName);
            if (!match.Success)
                match = LegacyShardNamePattern.Match(fileName);
            if (!match.Success)
                continue;

            months.Add((int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value)));
        }

        return months.OrderBy(month => month.Year).ThenBy(month => month.Month).ToList();
    }

    /// <summary>
    /// Loads the map on the first call. Both bounds are inclusive and compared in local time. The
    /// result is a new list sorted newest first, with ties ordered by path, so callers can iterate
    /// it without taking the lock.
    /// </summary>
    public IReadOnlyList<LibraryContentEntry> GetEntries(string libraryDirectoryPath, DateTime? fromUtc, DateTime? toUtc)
    {
        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return Array.Empty<LibraryContentEntry>();

        // Entry dates are stored in UTC, but month folders are structured by local
        // time: photos taken late in a month may live in the NEXT month's folder.
        // Comparing on local dates makes index and folder views agree.
        var localFrom = fromUtc?.ToLocalTime();
        var localTo = toUtc?.ToLocalTime();

        var results = new List<LibraryContentEntry>();
        var index = CacheFor(libraryDirectoryPath, indexDir);
        lock (index)
        {
            foreach (var entry in index.Values)
            {
                if (entry.Deleted)
                    continue; // soft-deleted photos surface only in the Recently deleted shelf

                var local = entry.TakenDateUtc.ToLocalTime();
                if (localFrom.HasValue && local < localFrom.Value)
                    continue;
                if (localTo.HasValue && local > localTo.Value)
                    continue;

                results.Add(entry);
            }
        }

        return results
            .OrderByDescending(entry => entry.TakenDateUtc)
            .ThenBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Loads the library's index and runs the one-shot index repairs off the
    /// caller's thread, so the first page shown by the UI never pays for shard IO.
    /// </summary>
    public Task PrewarmIndexAsync(string libraryDirectoryPath)
    {
        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        return Task.Run(() =>
        {
            if (!Directory.Exists(indexDir)) return;
            CacheFor(libraryDirectoryPath, indexDir);
            RunIndexRepairs(libraryDirectoryPath, indexDir);
        });
    }

    /// <summary>
    /// Reports only a finished build; a map that is still loading counts as not cached.
    /// </summary>
    public bool IsIndexCached(string libraryDirectoryPath)
        => TryGetLoadedCache(libraryDirectoryPath, out _);

    /// <summary>
    /// Background repair of entries whose thumbnail file is missing or gone from disk.
    /// </summary>
    public async Task<int> RepairThumbnailsAsync(string libraryDirectoryPath, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        var checkedCount = 0;
        var repaired = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in GetEntries(libraryDirectoryPath, null, null))
        {
            checkedCount++;
            cancellationToken.ThrowIfCancellationRequested();
            // Files missing from disk are left to PruneMissingEntriesAsync; their thumbnails are
            // not generated.
            if (!File.Exists(entry.FilePath))
                continue;

            // Fast path: paired thumbnail already exists.
            if (!string.IsNullOrEmpty(entry.ThumbPath) && File.Exists(entry.ThumbPath))
                continue;

            string? newThumb;
            try { newThumb = await _thumbnailGenerator.EnsureThumbnailAsync(entry.FilePath, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch { newThumb = null; }
            if (newThumb is null)
                continue; // no extractable thumbnail

            // Keyed by normalized path so the shard pass below can find the row whatever separator
            // spelling it uses.
            repaired[NormalizeIndexPath(entry.FilePath)] = newThumb;
        }

        _logger?.LogDebug(
            "Thumbnail repair for {LibraryPath}: {Checked} entries checked, {Applied} thumbnails regenerated in {ElapsedMs} ms",
            libraryDirectoryPath, checkedCount, repaired.Count, sw.ElapsedMilliseconds);

        if (repaired.Count == 0)
            return 0;

        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return 0;

        var applied = 0;
        foreach (var file in EnumerateShardFiles(indexDir))
        {
            var shard = ReadShard(file);
            if (shard is null)
                continue;

            var changed = false;
            foreach (var entry in shard.Entries)
            {
                // Rows already holding the new path are not counted, so a shard is rewritten only
                // when a path actually changes.
                if (repaired.TryGetValue(NormalizeIndexPath(entry.FilePath), out var thumb) && entry.ThumbPath != thumb)
                {
                    entry.ThumbPath = thumb;
                    changed = true;
                    applied++;
                }
            }

            if (changed)
                WriteShard(file, shard);
        }

        // The map is updated and Changed is raised only if some row was written.
        if (applied > 0)
        {
            // Replace the paths already visible in the live cache so the sidebar bind
            // picks them up without a cache drop + full archive re-walk.
            if (TryGetLoadedCache(libraryDirectoryPath, out var index))
            {
                lock (index)
                {
                    foreach (var (filePath, thumb) in repaired)
                    {
                        if (index.TryGetValue(NormalizeIndexPath(filePath), out var entry))
                            entry.ThumbPath = thumb;
                    }
                }
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        return applied;
    }

    /// <summary>
    /// Drops index entries whose source file no longer exists on disk, so files
    /// deleted outside the app leave no index ghosts until a full rescan.
    /// </summary>
    public async Task<int> PruneMissingEntriesAsync(string libraryDirectoryPath, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        var missing = new List<LibraryContentEntry>();
        var checkedCount = 0;
        foreach (var entry in GetEntries(libraryDirectoryPath, null, null))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(entry.FilePath))
                missing.Add(entry);
            if (++checkedCount % 500 == 0)
                await Task.Yield();
        }

        _logger?.LogDebug(
            "Missing-entry prune for {LibraryPath}: {Checked} entries checked, {Missing} missing in {ElapsedMs} ms",
            libraryDirectoryPath, checkedCount, missing.Count, sw.ElapsedMilliseconds);

        if (missing.Count == 0)
            return 0;

        PurgeEntries(libraryDirectoryPath, missing);
        return missing.Count;
    }

    /// <summary>
    /// Each library has its own one-slot semaphore. The session flag is set inside the gate, so a
    /// concurrent caller waits for the first run to finish and then returns at once. The flag is
    /// set before any repair runs, so a repair that throws is not attempted again in this process;
    /// the exception reaches the caller after the gate is released.
    /// </summary>
    private void RunIndexRepairs(string libraryDirectoryPath, string indexDir)
    {
        var gate = _repairGates.GetOrAdd(libraryDirectoryPath, _ => new SemaphoreSlim(1, 1));
        var gateWait = Stopwatch.StartNew();
        // Sync wait is intentional: every caller here is already off the UI thread.
        gate.Wait();
        try
        {
            // Logs a warning when a caller waited more than one second for another caller's
            // repairs.
            if (gateWait.ElapsedMilliseconds > 1000)
                _logger?.LogWarning(
                    "Index repairs waited {WaitMs} ms for the repair gate: {LibraryPath}",
                    gateWait.ElapsedMilliseconds, libraryDirectoryPath);

            // Gated by session (not disk state), so the repairs are attempted
            // once per process rather than on every connect.
            if (!_pathDatesRepaired.TryAdd(libraryDirectoryPath, 0))
                return;

            var sw = Stopwatch.StartNew();

            // Order: renames produce the list that normalization applies, normalization can make
            // two rows share a key so deduplication follows it, and date repair last works on rows
            // with one key each.
            MigrateShardSchemas(libraryDirectoryPath, indexDir);
            var renames = RenameMonthFolders(libraryDirectoryPath);
            var afterRename = sw.ElapsedMilliseconds;
            NormalizeShardPaths(libraryDirectoryPath, indexDir, renames);
            var afterNormalize = sw.ElapsedMilliseconds;
            DeduplicateIndexEntries(libraryDirectoryPath, indexDir);
            var afterDedup = sw.ElapsedMilliseconds;
            RepairDatedPaths(libraryDirectoryPath, indexDir);
            sw.Stop();

            _logger?.LogDebug(
                "Index repairs for {LibraryPath}: rename {RenameMs} ms, normalize {NormalizeMs} ms, dedup {DedupMs} ms, dated-paths {DatedMs} ms",
                libraryDirectoryPath, afterRename, afterNormalize - afterRename, afterDedup - afterNormalize, sw.ElapsedMilliseconds - afterDedup);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Only directories whose name is exactly four characters and parses as an integer are treated
    /// as years. Each parsed month number is migrated once even when several folder names map to
    /// it. The returned pairs are whatever the helper reports as renamed.
    /// </summary>
    private static List<(string From, string To)> RenameMonthFolders(string libraryDirectoryPath)
    {
        var renames = new List<(string From, string To)>();
        if (!Directory.Exists(libraryDirectoryPath))
            return renames;

        foreach (var yearDir in Directory.EnumerateDirectories(libraryDirectoryPath))
        {
            var yearName = Path.GetFileName(yearDir);
            if (yearName.Length != 4 || !int.TryParse(yearName, out var year))
                continue;

            var monthNumbers = new HashSet<int>();
            foreach (var monthDir in Directory.EnumerateDirectories(yearDir))
            {
                if (MonthFolderHelper.TryParseMonthNumber(Path.GetFileName(monthDir), out var m))
                    monthNumbers.Add(m);
            }

            foreach (var month in monthNumbers)
                renames.AddRange(MonthFolderHelper.MigrateLegacyMonthFolder(yearDir, month));
        }
        return renames;
    }

    /// <summary>
    /// Rewrites stored file and thumbnail paths that point under a renamed month folder,
    /// and normalizes separator spellings of the same path, in the shards and in the
    /// loaded cache (merging entries that now share a key).
    /// </summary>
    private void NormalizeShardPaths(string libraryDirectoryPath, string indexDir, IReadOnlyList<(string From, string To)> renames)
    {
        var changedAny = false;
        foreach (var file in EnumerateShardFiles(indexDir))
        {
            var shard = ReadShard(file);
            if (shard is null)
                continue;

            var changed = false;
            foreach (var entry in shard.Entries)
            {
                var path = RewriteStoredPath(entry.FilePath, renames);
                if (!string.Equals(entry.FilePath, path, StringComparison.Ordinal))
                {
                    entry.FilePath = path;
                    changed = true;
                }

                var thumb = entry.ThumbPath is null ? null : RewriteStoredPath(entry.ThumbPath, renames);
                if (!string.Equals(entry.ThumbPath, thumb, StringComparison.Ordinal))
                {
                    entry.ThumbPath = thumb;
                    changed = true;
                }
            }

            if (changed)
            {
                WriteShard(file, shard);
                changedAny = true;
            }
        }

        if (!changedAny)
            return;

        if (TryGetLoadedCache(libraryDirectoryPath, out var index))
        {
            lock (index)
            {
                // Rows are grouped by their rewritten path before their own paths are changed, so
                // the map can be cleared and refilled with one winner per new key.
                var remapped = index.Values
                    .GroupBy(e => RewriteStoredPath(e.FilePath, renames), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => PickWinningVariant(g), StringComparer.OrdinalIgnoreCase);

                // Paths are rewritten in place on every cached object, including objects that did
                // not win a key.
                foreach (var entry in index.Values)
                {
                    entry.FilePath = RewriteStoredPath(entry.FilePath, renames);
                    if (entry.ThumbPath is not null)
                        entry.ThumbPath = RewriteStoredPath(entry.ThumbPath, renames);
                }

                index.Clear();
                foreach (var (key, value) in remapped)
                    index[key] = value;
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the first matching rename applies. The prefix must be followed by a separator. Example:
    /// with From "X\2023\A", "X\2023\A\img.jpg" becomes To plus "\img.jpg", while
    /// "X\2023\AB\img.jpg" is not matched because 'B' follows the prefix.
    /// </summary>
    private static string RewriteStoredPath(string path, IReadOnlyList<(string From, string To)> renames)
    {
        foreach (var (from, to) in renames)
        {
            // Case-insensitive, like MonthFolderHelper.MigrateLegacyMonthFolder
            // itself: the rename may have been processed in an earlier session.
            if (path.Length > from.Length && path.StartsWith(from, StringComparison.OrdinalIgnoreCase)
                && (path[from.Length] == '\\' || path[from.Length] == '/'))
            {
                path = to + path[from.Length..];
                break;
            }
        }

        // The result is normalized whether or not a rename matched.
        return NormalizeIndexPath(path);
    }

    /// <summary>
    /// Unifies path spellings within one library: both '\' and '/' are folded to the
    /// platform separator, and trailing '.'/' ' are dropped from every component
    /// after the first, matching Win32 name stripping.
    /// </summary>
    private static string NormalizeIndexPath(string path)
    {
        // Example on Windows: "C:/Lib/2023. /img.jpg." becomes "C:\Lib\2023\img.jpg", since
        // trailing dots and spaces are trimmed from every component after the first, including the
        // file name.
        var parts = path.Split('\\', '/');
        for (var i = 1; i < parts.Length; i++) // component 0 is the drive / root token
            parts[i] = parts[i].TrimEnd('.', ' ');
        return string.Join(Path.DirectorySeparatorChar, parts);
    }

    /// <summary>
    /// Picks the representative of entries that map to the same path key. An entry
    /// whose stored path equals the key wins first, then a non-deleted one; if any
    /// variant is soft-deleted the winner is marked deleted — never a silent revival
    /// of a user deletion.
    /// </summary>
    private static LibraryContentEntry PickWinningVariant(IGrouping<string, LibraryContentEntry> group)
    {
        // Physical path wins first: the entry stored at the normalized location
        // must be the representative, not a differently spelled sibling.
        var winner = group.OrderBy(e => string.Equals(e.FilePath, group.Key, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenByDescending(e => !e.Deleted).First();
        if (group.Any(e => e.Deleted))
            winner.Deleted = true;
        return winner;
    }

    /// <summary>
    /// Loads every readable shard once. A stamping pass rewrites shards that another machine last
    /// changed or that lack a creator id. Rows are then grouped across all shards with the same key
    /// and picker that the map build uses, and every row that is not its group's winner is removed.
    /// The map is not touched, because its build already kept one winner per key.
    /// </summary>
    private void DeduplicateIndexEntries(string libraryDirectoryPath, string indexDir)
    {
        var loaded = new List<(string File, LibraryContentShard Shard)>();
        foreach (var file in EnumerateShardFiles(indexDir))
        {
            var shard = ReadShard(file);
            if (shard is not null) loaded.Add((file, shard));
        }

        if (loaded.Count == 0)
            return;

        // Stamping pass: rewrite shards whose last modifier is another machine or
        // that lack a creator id, so they carry this machine's provenance.
        var machineId = CurrentMachineId;
        if (machineId is not null)
        {
            foreach (var (file, shard) in loaded)
            {
                // Runs only when a machine id exists, so without one no shard is rewritten just to
                // stamp provenance.
                if (shard.LastModifiedByMachineId != machineId || shard.CreatedByMachineId is null)
                    WriteShard(file, shard);
            }
        }

        var wasLive = new HashSet<LibraryContentEntry>(loaded.SelectMany(s => s.Shard.Entries).Where(e => !e.Deleted));

        // Group across physical shard files (same normalized path = same key); the
        // winner is chosen by PickWinningVariant, a soft-deleted variant merges the group to Deleted.
        var winners = loaded.SelectMany(s => s.Shard.Entries)
            .GroupBy(e => NormalizeIndexPath(e.FilePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => PickWinningVariant(g), StringComparer.OrdinalIgnoreCase);

        // Only rows other than the group's winner are duplicates; losers stored in
        // the same shard must be removed too.
        var hasDuplicates = new HashSet<LibraryContentEntry>(
            loaded.SelectMany(s => s.Shard.Entries)
                .Where(e => !ReferenceEquals(e, winners[NormalizeIndexPath(e.FilePath)])));
        if (hasDuplicates.Count == 0)
            return;

        foreach (var (file, shard) in loaded)
        {
            // Only shards that lost rows or hold a winner that took the merged deletion are written again.
            if (shard.Entries.RemoveAll(hasDuplicates.Contains) > 0 || shard.Entries.Any(e => e.Deleted && wasLive.Contains(e)))
                WriteShard(file, shard);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Realigns index entries whose filename date disagrees with their stored date
    /// and moves those that land in another local month to the correct bucket.
    /// Returns the number of entries repaired.
    /// </summary>
    private int RepairDatedPaths(string libraryDirectoryPath, string indexDir)
    {
        var misplaced = new List<LibraryContentEntry>();
        var affectedMonths = new HashSet<int>();
        var normalized = new List<LibraryContentEntry>();

        foreach (var file in EnumerateShardFiles(indexDir))
        {
            var fileName = Path.GetFileName(file);
            var match = ShardNamePattern.Match(fileName);
            if (!match.Success)
                match = LegacyShardNamePattern.Match(fileName);
            if (!match.Success)
                continue;

            var bucketYear = int.Parse(match.Groups[1].Value);
            var bucketMonth = int.Parse(match.Groups[2].Value);

            var shard = ReadShard(file);
            if (shard is null)
                continue;

            var fileChanged = false;
            // Walks backwards so RemoveAt does not shift rows that have not been visited yet.
            for (var i = shard.Entries.Count - 1; i >= 0; i--)
            {
                var entry = shard.Entries[i];

                // Dates are stored as UTC; compare/move in LOCAL time — the month
                // buckets carry local months, so comparing against bucketMonth
                // must use the local date.
                var fromPath = PathDateParser.TryExtractDate(entry.FilePath);
                if (!fromPath.HasValue) continue;
                // An Unspecified parsed date is treated as local time. Example in UTC+2: a path
                // date of local 2023-05-01 00:30 becomes 2023-04-30T22:30Z; its local month is
                // May, so a row in a 2023-04 shard is moved to 2023-05.
                var dt = fromPath.Value.ToUniversalTime();
                if (entry.TakenDateUtc == dt) continue;
                entry.TakenDateUtc = dt;

                var local = dt.ToLocalTime();
                if (local.Year != bucketYear || local.Month != bucketMonth)
                {
                    misplaced.Add(entry);
                    shard.Entries.RemoveAt(i);
                    // Records the source bucket year, so the stats delta can drop a year left with
                    // no live rows.
                    affectedMonths.Add(bucketYear);
                }
                normalized.Add(entry);
                fileChanged = true;
            }

            if (fileChanged)
                WriteShard(file, shard);
        }

        if (normalized.Count == 0)
            return 0;

        // Moved rows are grouped by their new local month and appended, following the same 100-row
        // chunk rules as new entries.
        foreach (var group in misplaced.GroupBy(e => { var dt = e.TakenDateUtc.ToLocalTime(); return (dt.Year, dt.Month); }))
            AppendToMonth(indexDir, group.Key.Year, group.Key.Month, group.ToList());

        // Mirror the already-rewritten shard rows into the live cache (lock-guarded map lookup)
        // so the sidebar bind decision sees the path-derived dates without a drop + full re-walk.
        if (TryGetLoadedCache(libraryDirectoryPath, out var cache))
        {
            lock (cache)
            {
                foreach (var entry in normalized)
                {
                    if (cache.TryGetValue(NormalizeIndexPath(entry.FilePath), out var cached))
                        cached.TakenDateUtc = entry.TakenDateUtc;
                }
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);

        // Years change only when rows moved between buckets; a date that changes within its bucket
        // keeps the year lists as they are.
        if (misplaced.Count > 0)
        {
            _statsSync?.ApplyDelta(new LibraryContentDelta
            {
                LibraryDirectoryPath = libraryDirectoryPath,
                YearsToAdd = misplaced.Select(e =>
                {
                    var dt = e.TakenDateUtc.ToLocalTime();
                    return dt.Year;
                }).Distinct().ToList(),
                YearsToRemove = affectedMonths.Where(y => !YearHasEntries(libraryDirectoryPath, indexDir, y)).ToList()
            });
        }

        return normalized.Count;
    }

    /// <summary>
    /// Builds the full filtered, sorted list just to count it, so it costs as much as GetEntries.
    /// </summary>
    public int CountEntries(string libraryDirectoryPath, DateTime? fromUtc, DateTime? toUtc)
        => GetEntries(libraryDirectoryPath, fromUtc, toUtc).Count;

    /// <summary>
    /// Soft-deleted entries of the library, newest TakenDate first.
    /// Reads the warm cache; shard reading only on a cold start.
    /// </summary>
    public IReadOnlyList<LibraryContentEntry> GetDeletedEntries(string libraryDirectoryPath)
    {
        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return Array.Empty<LibraryContentEntry>();

        var index = CacheFor(libraryDirectoryPath, indexDir);
        lock (index)
        {
            return index.Values
                .Where(e => e.Deleted)
                .OrderByDescending(e => e.TakenDateUtc)
                .ThenBy(e => e.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Clears the soft-delete flag on the given entries (inverse of RemoveEntries).
    /// Returns how many were actually restored (wanted paths absent from the
    /// shards are not resurrected).
    /// </summary>
    public int RestoreEntries(string libraryDirectoryPath, IEnumerable<LibraryContentEntry> entries)
    {
        var wanted = entries as IList<LibraryContentEntry> ?? entries.ToList();
        if (wanted.Count == 0)
            return 0;

        var indexDir = GetIndexDirectory(libraryDirectoryPath);
        if (!Directory.Exists(indexDir))
            return 0;

        var wantedPaths = new HashSet<string>(wanted.Select(e => NormalizeIndexPath(e.FilePath)), StringComparer.OrdinalIgnoreCase);
        var (hinted, unhinted) = PartitionShardsByDateHint(indexDir, wanted);

        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var restored = RestoreInShards(hinted, wantedPaths, found);
        if (found.Count < wantedPaths.Count)
            restored.AddRange(RestoreInShards(unhinted, wantedPaths, found));

        if (restored.Count == 0)
            return 0;

        // Mirror the cleared flag into the live cache.
        SetCacheDeleted(libraryDirectoryPath, restored, deleted: false);

        Changed?.Invoke(this, EventArgs.Empty);
        _statsSync?.ApplyDelta(new LibraryContentDelta
        {
            LibraryDirectoryPath = libraryDirectoryPath,
            PhotosDelta = restored.Count(e => !e.IsVideo),
            VideosDelta = restored.Count(e => e.IsVideo),
            YearsToAdd = restored.Select(e => { var dt = e.TakenDateUtc.ToLocalTime(); return dt.Year; })
                .Distinct().ToList()
        });

        return restored.Count;
    }

    /// <summary>
    /// Flag-clear sweep behind RestoreEntries: only shards still holding a
    /// soft-deleted wanted entry get rewritten; stale/missing wanted paths are ignored.
    /// </summary>
    private List<LibraryContentEntry> RestoreInShards(
        IEnumerable<string> files,
        HashSet<string> wanted,
        HashSet<string> found)
    {
        var restored = new List<LibraryContentEntry>();
        foreach (var file in files)
        {
            if (found.Count == wanted.Count)
                break;

            var shard = ReadShard(file);
            if (shard is null)
                continue;

            var hits = shard.Entries.Where(e => e.Deleted && wanted.Contains(NormalizeIndexPath(e.FilePath))).ToList();
            if (hits.Count == 0)
                continue;

            foreach (var hit in hits)
            {
                hit.Deleted = false;
                found.Add(NormalizeIndexPath(hit.FilePath));
            }
            WriteShard(file, shard);
            restored.AddRange(hits);
        }
        return restored;
    }

    /// <summary>
    /// Filters by the "YYYY-MM_" prefix before matching the patterns, then sorts ascending so the
    /// caller's last element is the highest chunk. Example: "2024-02_001.pxf" and
    /// "2024-02_003.pcdata" give [1, 3], so appends go to 003 first.
    /// </summary>
    private static List<int> ListChunksForMonth(string indexDir, int year, int month)
    {
        if (!Directory.Exists(indexDir))
            return new List<int>();

        var prefix = $"{year:0000}-{month:00}_";
        var chunks = new List<int>();
        foreach (var file in EnumerateShardFiles(indexDir))
        {
            var fileName = Path.GetFileName(file);
            if (!fileName.StartsWith(prefix, StringComparison.Ordinal))
                continue;

            var match = ShardNamePattern.Match(fileName);
            if (!match.Success)
                match = LegacyShardNamePattern.Match(fileName);
            if (!match.Success)
                continue;

            chunks.Add(int.Parse(match.Groups[3].Value));
        }

        chunks.Sort();
        return chunks;
    }

    /// <summary>
    /// Accepts either extension, because only the name without extension is tested.
    /// </summary>
    internal static bool IsShardFileName(string file)
        => ShardFileNamePattern.IsMatch(Path.GetFileNameWithoutExtension(file));

    /// <summary>
    /// .pxf shards come first. A .pcdata shard is yielded only when no .pxf with the same base name
    /// exists, so a shard present in both forms is read once, from the .pxf.
    /// </summary>
    private static IEnumerable<string> EnumerateShardFiles(string indexDir)
    {
        var pxfFiles = Directory.GetFiles(indexDir, "*.pxf").Where(IsShardFileName).ToList();
        var pxfNames = pxfFiles.Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in pxfFiles)
            yield return file;

        foreach (var file in Directory.GetFiles(indexDir, "*.pcdata"))
        {
            if (IsShardFileName(file) && !pxfNames.Contains(Path.GetFileNameWithoutExtension(file)))
                yield return file;
        }
    }

    private static string GetShardPath(string indexDir, int year, int month, int chunk)
        => Path.Combine(indexDir, $"{year:0000}-{month:00}_{chunk:000}.pxf");

    /// <summary>
    /// Goes two levels up from the shard's folder (library_index, then .pixfolia) to reach the
    /// library root.
    /// </summary>
    private static string LibraryRootForShardFile(string shardFile)
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(shardFile)!, "..", ".."));

    /// <summary>
    /// Stored paths are converted to local paths against the root derived from the shard's own
    /// location, so in-memory paths follow wherever the library is mounted now.
    /// </summary>
    private LibraryContentShard? ReadShard(string file)
    {
        var shard = _rootPcdtFileService.Read<LibraryContentShard>(file, ContentShardSchemaId);
        if (shard is null)
            return null;

        var libraryRoot = LibraryRootForShardFile(file);
        foreach (var entry in shard.Entries)
        {
            entry.FilePath = LibraryIndexPathCodec.ToLocal(entry.FilePath, libraryRoot);
            if (entry.ThumbPath is not null)
                entry.ThumbPath = LibraryIndexPathCodec.ToLocal(entry.ThumbPath, libraryRoot);
        }

        return shard;
    }

    /// <summary>
    /// Builds a new shard so that converting paths to stored form leaves the caller's rows with
    /// local paths. The schema version is always set to the current one, and only the fields listed
    /// here are persisted.
    /// </summary>
    private static LibraryContentShard StoredShardCopy(string shardFile, LibraryContentShard shard)
    {
        var libraryRoot = LibraryRootForShardFile(shardFile);
        return new LibraryContentShard
        {
            CreatedByMachineId = shard.CreatedByMachineId,
            LastModifiedByMachineId = shard.LastModifiedByMachineId,
            SchemaVersion = CurrentShardSchemaVersion,
            Entries = shard.Entries.Select(entry => new LibraryContentEntry
            {
                FilePath = LibraryIndexPathCodec.ToStored(entry.FilePath, libraryRoot),
                FileName = entry.FileName,
                TakenDateUtc = entry.TakenDateUtc,
                ThumbPath = entry.ThumbPath is null ? null : LibraryIndexPathCodec.ToStored(entry.ThumbPath, libraryRoot),
                FileSizeBytes = entry.FileSizeBytes,
                IsVideo = entry.IsVideo,
                Deleted = entry.Deleted,
                VerifiedWithSource = entry.VerifiedWithSource,
                Checksum = entry.Checksum
            }).ToList()
        };
    }

    // The v0→v1 step: older shards stored absolute paths anchored to the volume
    // the indexing device had the library on; they are rewritten relative to the
    // library root so the index survives a different mount point.
    private static readonly IReadOnlyDictionary<int, Action<LibraryContentShard, string>> ShardSchemaMigrations =
        new Dictionary<int, Action<LibraryContentShard, string>>
        {
            [0] = MigrateShardPathsToRelative
        };

    /// <summary>
    /// Receives rows read directly from the file service, not through ReadShard, so it sees the
    /// paths exactly as stored, and converts them against the library path passed by the caller.
    /// </summary>
    private static void MigrateShardPathsToRelative(LibraryContentShard shard, string libraryRoot)
    {
        foreach (var entry in shard.Entries)
        {
            entry.FilePath = LibraryIndexPathCodec.ToStored(entry.FilePath, libraryRoot);
            if (entry.ThumbPath is not null)
                entry.ThumbPath = LibraryIndexPathCodec.ToStored(entry.ThumbPath, libraryRoot);
        }
    }

    /// <summary>True when the shard file itself stores absolute paths.</summary>
    private static bool ShardStoresAbsolutePaths(LibraryContentShard shard)
        => shard.Entries.Any(e => LibraryIndexPathCodec.IsAbsolutePortable(e.FilePath)
                                  || (e.ThumbPath is not null && LibraryIndexPathCodec.IsAbsolutePortable(e.ThumbPath)));

    // One-shot per library via marker file: each shard is brought to the current
    // schema version on its own, so a mixed archive is handled correctly.
    internal void MigrateShardSchemas(string libraryDirectoryPath, string indexDir)
    {
        var markerPath = Path.Combine(indexDir, $"{ShardSchemaMarkerPrefix}{CurrentShardSchemaVersion}{ShardSchemaMarkerSuffix}");
        if (File.Exists(markerPath) || !Directory.Exists(indexDir))
            return;

        try
        {
            var sw = Stopwatch.StartNew();
            var migrated = 0;
            var emptied = 0;
            foreach (var file in EnumerateShardFiles(indexDir))
            {
                var shard = _rootPcdtFileService.Read<LibraryContentShard>(file, ContentShardSchemaId);
                // A shard that cannot be read is skipped, and the marker is still written when the
                // loop finishes.
                if (shard is null)
                    continue;

                if (shard.Entries.Count == 0)
                {
                    File.Delete(file); // an empty stub; AppendToMonth recreates shards on demand
                    emptied++;
                    continue;
                }

                if (shard.SchemaVersion >= CurrentShardSchemaVersion && !ShardStoresAbsolutePaths(shard))
                    continue; // current or newer schema with no absolute stored paths — do not clobber

                while (shard.SchemaVersion < CurrentShardSchemaVersion
                       && ShardSchemaMigrations.TryGetValue(shard.SchemaVersion, out var step))
                {
                    step(shard, libraryDirectoryPath);
                    shard.SchemaVersion++;
                }
                WriteShard(file, shard);
                migrated++;
            }

            // Reached only when every shard was handled without an exception; otherwise the
            // warning is logged, no marker is written, and the next process tries again.
            File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"));
            InternalFolderHelper.MarkHidden(markerPath);
            _logger?.LogDebug(
                "Shard schema migration for {LibraryPath}: {Migrated} shards migrated, {Emptied} empty shards removed in {ElapsedMs} ms",
                libraryDirectoryPath, migrated, emptied, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Shard schema migration failed for {LibraryPath}", libraryDirectoryPath);
        }
    }

    // One-shot per library via marker file (same pattern as MigrateShardSchemas).
    // Realigns entries whose stored date disagrees with the media processor's
    // metadata reading and moves them to the correct local-time month bucket;
    // entries whose metadata yields nothing are left untouched.
    internal int RepairWallClockDates(string libraryDirectoryPath, string indexDir)
    {
        var markerPath = Path.Combine(indexDir, WallClockMarkerName);
        if (File.Exists(markerPath) || !Directory.Exists(indexDir))
            return 0;

        try
        {
            var sw = Stopwatch.StartNew();
            var misplaced = new List<LibraryContentEntry>();
            var repaired = new List<LibraryContentEntry>();
            var affectedMonths = new HashSet<int>();

            foreach (var file in EnumerateShardFiles(indexDir))
            {
                var fileName = Path.GetFileName(file);
                var match = ShardNamePattern.Match(fileName);
                if (!match.Success)
                    match = LegacyShardNamePattern.Match(fileName);
                if (!match.Success)
                    continue;

                var bucketYear = int.Parse(match.Groups[1].Value);
                var bucketMonth = int.Parse(match.Groups[2].Value);

                var shard = ReadShard(file);
                if (shard is null)
                    continue;

                var fileChanged = false;
                // Walks backwards for the same reason as RepairDatedPaths: RemoveAt must not shift
                // rows that have not been visited.
                for (var i = shard.Entries.Count - 1; i >= 0; i--)
                {
                    var entry = shard.Entries[i];
                    if (entry.Deleted || !File.Exists(entry.FilePath))
                        continue; // file gone: left to the missing-entry prune

                    // Filename-derived dates are skipped here, and so is any extracted
                    // date that merely equals the file system timestamp.
                    if (PathDateParser.TryExtractDate(entry.FilePath).HasValue)
                        continue;
                    DateTime? metadataDate;
                    try { metadataDate = _mediaProcessor.ExtractDateTaken(entry.FilePath); }
                    catch { continue; }
                    if (!metadataDate.HasValue)
                        continue;
                    var fsDate = FileSystemDate(entry.FilePath);
                    // DateTime equality compares ticks and ignores Kind, so a local file-system
                    // time equal to an Unspecified metadata value counts as a match and the row is
                    // skipped.
                    if (fsDate.HasValue && metadataDate.Value == fsDate.Value)
                        continue;

                    // Converted the same way as during a scan, so a correct row compares equal and
                    // is not rewritten.
                    var corrected = metadataDate.Value.Kind == DateTimeKind.Utc
                        ? metadataDate.Value
                        : metadataDate.Value.ToUniversalTime();
                    if (corrected == entry.TakenDateUtc)
                        continue;

                    entry.TakenDateUtc = corrected;
                    var local = corrected.ToLocalTime();
                    if (local.Year != bucketYear || local.Month != bucketMonth)
                    {
                        misplaced.Add(entry);
                        shard.Entries.RemoveAt(i);
                        // Records the source bucket year for the same year-removal probe that
                        // RepairDatedPaths uses.
                        affectedMonths.Add(bucketYear);
                    }
                    repaired.Add(entry);
                    fileChanged = true;
                }

                if (fileChanged)
                    WriteShard(file, shard);
            }

            if (repaired.Count > 0)
            {
                foreach (var group in misplaced.GroupBy(e =>
                         {
                             var dt = e.TakenDateUtc.ToLocalTime();
                             return (dt.Year, dt.Month);
                         }))
                    AppendToMonth(indexDir, group.Key.Year, group.Key.Month, group.ToList());

                // Mirror the corrected dates into any loaded cache.
                if (TryGetLoadedCache(libraryDirectoryPath, out var cache))
                {
                    lock (cache)
                    {
                        foreach (var entry in repaired)
                            if (cache.TryGetValue(NormalizeIndexPath(entry.FilePath), out var cached))
                                cached.TakenDateUtc = entry.TakenDateUtc;
                    }
                }

                if (misplaced.Count > 0)
                {
                    _statsSync?.ApplyDelta(new LibraryContentDelta
                    {
                        LibraryDirectoryPath = libraryDirectoryPath,
                        YearsToAdd = misplaced.Select(e =>
                        {
                            var dt = e.TakenDateUtc.ToLocalTime();
                            return dt.Year;
                        }).Distinct().ToList(),
                        YearsToRemove = affectedMonths.Where(y => !YearHasEntries(libraryDirectoryPath, indexDir, y)).ToList()
                    });
                }

                Changed?.Invoke(this, EventArgs.Empty);
            }

            // Written even when nothing was repaired, so a library is checked at most once until
            // the marker is deleted.
            File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"));
            InternalFolderHelper.MarkHidden(markerPath);
            _logger?.LogDebug(
                "Wall-clock repair for {LibraryPath}: {Repaired} entries realigned in {ElapsedMs} ms",
                libraryDirectoryPath, repaired.Count, sw.ElapsedMilliseconds);
            return repaired.Count;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Wall-clock repair failed for {LibraryPath}", libraryDirectoryPath);
            return 0;
        }
    }

    /// <summary>Earlier of a file's last-write and creation timestamps, or null when they cannot be read.</summary>
    private static DateTime? FileSystemDate(string filePath)
    {
        try
        {
            var write = File.GetLastWriteTime(filePath);
            var created = File.GetCreationTime(filePath);
            return write < created ? write : created;
        }
        catch
        {
            return null;
        }
    }
}
