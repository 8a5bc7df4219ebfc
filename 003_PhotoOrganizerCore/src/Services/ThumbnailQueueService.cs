/*
 * Keeps a queue of media paths awaiting thumbnails that survives restarts: Enqueue or Resume first
 * loads any chunk files on disk, then starts a fixed set of worker tasks and a two-second save
 * timer. Under _lock, _pending holds the FIFO order of paths no worker has taken yet, while
 * _itemChunks maps every unfinished path, including ones being processed, to the chunk that
 * persists it. Workers take paths off _pending, call the generator, then drop the path from its
 * chunk and mark that chunk dirty. Save snapshots dirty chunks under _lock and writes or deletes
 * their files outside it. Stop cancels the workers and saves once more.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Pcdt;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Persisted queue of media files to scan that need a thumbnail created
/// (issue #615, "Automatic thumbnails" — persisted queue and recovery).
///
/// The queue is stored on disk as <c>{prefix}-NNN.pxf</c> chunk files inside a
/// directory (normally &lt;SessionCacheDirectory&gt;\thumbnails): when a chunk
/// reaches <c>chunkSize</c> entries a new one is opened. This keeps the size of
/// every write bounded and makes persistence incremental: a modified chunk is
/// rewritten asynchronously every few seconds (tmp file + atomic move).
/// Every item that is queued stays on disk until its thumbnail has been
/// created, so a crash or an application exit loses nothing: the next start
/// reloads the pending files, enqueues them again and restarts the workers.
/// </summary>
public sealed class ThumbnailQueueService : IThumbnailQueue, IDisposable
{
    public const string FolderName = "thumbnails";
    public const string DefaultFilePrefix = "queue";
    public const int DefaultChunkSize = 100;

    private const string FileExtension = ".pxf";

    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Paths are compared case-sensitively only on Linux, so elsewhere "A.jpg" and "a.jpg" count as
    /// the same queued item.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    private readonly IMediaThumbnailGenerator _generator;
    private readonly ILogger _logger;
    private readonly IRootPcdtFileService _pcdtFileService;
    private readonly string _directory;
    private readonly string _filePrefix;
    private readonly int _chunkSize;
    private readonly int _workerCount;

    /// <summary>
    /// _lock guards all queue state below, and _saveLock serialises Save. Code here takes _saveLock
    /// before _lock and never the reverse, so the two cannot deadlock.
    /// </summary>
    private readonly object _lock = new();
    private readonly object _saveLock = new();
    private readonly LinkedList<string> _pending = new();
    /// <summary>
    /// Entries leave this map only after the generator returns, so PendingCount and idle detection
    /// include items still being processed.
    /// </summary>
    private readonly Dictionary<string, Chunk> _itemChunks = new(PathComparer);
    /// <summary>
    /// Kept sorted by chunk number so Save visits chunks in file order.
    /// </summary>
    private readonly SortedDictionary<int, Chunk> _chunks = new();
    /// <summary>
    /// Released once per queued item, so each wake-up corresponds to one entry a worker can take
    /// from _pending.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Continuations run asynchronously, so completing this source under _lock on a worker thread
    /// never runs awaiting code inside the lock.
    /// </summary>
    private TaskCompletionSource _idle = CreateCompletedIdle();
    /// <summary>
    /// The only chunk that accepts new items; reloaded chunks never become it.
    /// </summary>
    private Chunk _appendChunk;
    private System.Threading.Timer _saveTimer;
    private int _nextChunkNumber = 1;
    private bool _loaded;
    private bool _started;
    private bool _stopped;
    private int _createdCount;
    private int _skippedCount;

    /// <remarks>
    /// <paramref name="workerCount"/> defaults to half the processors (capped to
    /// 4), so that too many thumbnails read in parallel do not slow each other
    /// down without reducing the total time.
    /// </remarks>
    internal ThumbnailQueueService(
        IMediaThumbnailGenerator generator,
        string directory,
        IRootPcdtFileService pcdtFileService,
        string filePrefix = DefaultFilePrefix,
        int? workerCount = null,
        int chunkSize = DefaultChunkSize,
        ILogger logger = null)
    {
        _generator = generator;
        _logger = logger ?? NullLogger.Instance;
        _pcdtFileService = pcdtFileService;
        _directory = directory;
        _filePrefix = filePrefix;
        // A zero or negative chunk size becomes 1, meaning one item per file.
        _chunkSize = Math.Max(1, chunkSize);
        // By default 8 processors give min(4, 4) = 4, 16 give 4, 2 give 1, and 1 gives max(1, 0) =
        // 1. An explicit workerCount is used as given.
        _workerCount = workerCount ??
            Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
    }

    /// <summary>Number of pending items (queued and not yet processed).</summary>
    public int PendingCount
    {
        get
        {
            lock (_lock)
            {
                // Counts _itemChunks, so paths a worker has taken but not finished are included.
                return _itemChunks.Count;
            }
        }
    }

    internal string GetChunkFilePath(int number)
    {
        // "D3" pads to at least three digits: with the default prefix, chunk 7 becomes
        // "queue-007.pxf" and 1234 stays "queue-1234.pxf".
        return Path.Combine(
            _directory,
            $"{_filePrefix}-{number.ToString("D3", CultureInfo.InvariantCulture)}{FileExtension}");
    }

    /// <inheritdoc/>
    public void Enqueue(string mediaPath)
    {
        // Paths that MediaTypeHelper classifies as neither image nor video are dropped before the
        // lock is taken.
        if (string.IsNullOrWhiteSpace(mediaPath) ||
            (!MediaTypeHelper.IsImageFile(mediaPath) && !MediaTypeHelper.IsVideoFile(mediaPath)))
        {
            return;
        }

        lock (_lock)
        {
            // After Stop, new items are ignored and never persisted.
            if (_stopped)
            {
                return;
            }

            // Loading before the duplicate check lets a path already restored from disk be
            // recognised. It also moves _nextChunkNumber past existing files, so a new chunk never
            // reuses a file's number.
            LoadOnce();

            if (_itemChunks.ContainsKey(mediaPath))
            {
                return;
            }

            // Appended is never decremented as workers finish items, so a chunk receives at most
            // _chunkSize entries over its life. With 100, the 101st item opens the next chunk.
            if (_appendChunk == null || _appendChunk.Appended >= _chunkSize)
            {
                _appendChunk = new Chunk(_nextChunkNumber++);
                _chunks.Add(_appendChunk.Number, _appendChunk);
            }

            _appendChunk.Paths.Add(mediaPath);
            _appendChunk.Appended++;
            // Dirty makes the next Save write this chunk.
            _appendChunk.Dirty = true;

            AddPending(mediaPath, _appendChunk);

            _logger.LogDebug(
                "Thumbnail queued for {MediaPath} (chunk {Chunk}, {Pending} pending)",
                mediaPath,
                _appendChunk.Number,
                _itemChunks.Count);

            StartOnce();
        }
    }

    /// <inheritdoc/>
    public void Resume()
    {
        lock (_lock)
        {
            if (_stopped)
            {
                return;
            }

            LoadOnce();
            // Restores persisted items and starts the workers without adding anything. With
            // nothing on disk, the workers simply wait on _signal.
            StartOnce();
        }
    }

    /// <inheritdoc/>
    public Task WhenIdleAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Returns the current idle task. It is already complete when nothing is unfinished,
            // and otherwise completes when the last item is removed. Work added later creates a
            // new source and leaves a task already returned unaffected. Cancelling the token ends
            // only this wait.
            return _idle.Task.WaitAsync(cancellationToken);
        }
    }

    /// <inheritdoc/>
    public void Stop()
    {
        lock (_lock)
        {
            if (_stopped)
            {
                return;
            }

            // Setting the flag under _lock shuts out Enqueue and Resume. Cancelling and saving
            // happen outside the lock, so workers can still take it while they finish.
            _stopped = true;
        }

        // A worker cancelled mid-generation breaks out without removing its path. The path stays
        // in its chunk, whose file still lists it, so it is processed again after the next load.
        _cts.Cancel();
        // Disposing the timer does not wait for a callback already running; _saveLock keeps that
        // callback and the Save below from overlapping.
        _saveTimer?.Dispose();

        // Persist the still dirty chunks so recovery is as complete as possible.
        Save();
    }

    public void Dispose()
    {
        // Stop returns early on a second call, so Dispose after Stop only releases the token
        // source and the semaphore.
        Stop();

        _cts.Dispose();
        _signal.Dispose();
    }

    /// <summary>Appends a media file at the end of the queue. Lock held by caller.</summary>
    private void AddPending(string mediaPath, Chunk chunk)
    {
        _itemChunks[mediaPath] = chunk;

        if (_idle.Task.IsCompleted)
        {
            // New work arrived while the queue was empty and listeners were notified.
            _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        _pending.AddLast(mediaPath);
        _signal.Release();
    }

    /// <summary>Reads every chunk file and enqueues its pending items. Lock held by caller.</summary>
    private void LoadOnce()
    {
        if (_loaded)
        {
            return;
        }

        // Set before reading, so a failed load is never retried.
        _loaded = true;

        foreach (var file in FindChunkFiles())
        {
            // Raised for every file found, readable or not, so new chunk numbers always come after
            // all existing files.
            _nextChunkNumber = Math.Max(_nextChunkNumber, file.Number + 1);

            var chunk = new Chunk(file.Number)
            {
                // A reloaded chunk is never used to append new items.
                Appended = int.MaxValue,
                FilePath = file.Path
            };

            try
            {
                var queue = _pcdtFileService.Read<ThumbnailQueueData>(file.Path, RootPcdtFileConstants.FileType.ThumbnailQueue);

                foreach (var mediaPath in queue?.MediaPaths ?? new List<string>())
                {
                    // A path already owned by an earlier chunk is skipped, so a duplicate across
                    // files keeps its lowest-numbered copy.
                    if (!string.IsNullOrWhiteSpace(mediaPath) && !_itemChunks.ContainsKey(mediaPath))
                    {
                        chunk.Paths.Add(mediaPath);
                        AddPending(mediaPath, chunk);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure leaves this chunk with no paths.
                _logger.LogWarning(ex, "Failed to read thumbnail queue file {FilePath}", file.Path);
            }

            // A chunk that reloads empty, whether its file was empty, unreadable or fully
            // duplicated, is marked dirty so the next Save deletes its file. A non-empty chunk
            // already matches disk and stays clean until a worker changes it.
            chunk.Dirty = chunk.Paths.Count == 0;
            _chunks.Add(file.Number, chunk);

            _logger.LogInformation(
                "Thumbnail queue file {FilePath} reloaded: {Count} pending",
                file.Path,
                chunk.Paths.Count);
        }

        _logger.LogInformation(
            "Thumbnail queue loaded from {Directory}: {Pending} pending",
            _directory,
            _itemChunks.Count);
    }

    private IEnumerable<(int Number, string Path)> FindChunkFiles()
    {
        if (!Directory.Exists(_directory))
        {
            return Array.Empty<(int Number, string Path)>();
        }

        var prefix = _filePrefix + "-";

        // The chunk may exist in both formats if the process died during the
        // legacy migration or during the PXF transition: PXF wins, its content is more recent.
        return Directory.EnumerateFiles(_directory, prefix + "*.pxf")
            .Concat(Directory.EnumerateFiles(_directory, prefix + "*.pcdata"))
            .Select(filePath =>
            {
                // Only the text after "{prefix}-" is parsed, and NumberStyles.None rejects signs
                // and spaces. So "queue-007.pxf" gives 7, while "queue-x.pxf" fails to parse.
                var isNumber = int.TryParse(
                    Path.GetFileNameWithoutExtension(filePath).AsSpan(prefix.Length),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var number);

                // Names that are not positive numbers, such as "queue-000.pxf", are filtered out.
                // Each number then keeps one file, results are ordered ascending, and ToList runs
                // the enumeration once.
                return (isChunk: isNumber && number > 0, Number: number, Path: filePath);
            })
            .Where(f => f.isChunk)
            .GroupBy(f => f.Number)
            .Select(g => g.OrderByDescending(f => f.Path.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)).First())
            .OrderBy(f => f.Number)
            .Select(f => (f.Number, f.Path))
            .ToList();
    }

    /// <summary>Starts the worker tasks and the periodic save once. Lock held by caller.</summary>
    private void StartOnce()
    {
        if (_started)
        {
            return;
        }

        _started = true;

        _logger.LogInformation("Thumbnail queue started with {Workers} workers", _workerCount);

        for (var i = 0; i < _workerCount; i++)
        {
            // Workers are started without being awaited and share _cts.Token, which Stop cancels.
            _ = Task.Run(() => WorkerLoopAsync(_cts.Token));
        }

        // The first save runs after two seconds and then every two seconds. It runs on a
        // thread-pool thread, hence the locking inside Save.
        _saveTimer = new System.Threading.Timer(_ => Save(), null, SaveInterval, SaveInterval);
    }

    private async Task WorkerLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation while waiting ends the worker.
                await _signal.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            string mediaPath;

            lock (_lock)
            {
                // If the signal count ever exceeds the list, the worker finds nothing and goes
                // back to waiting.
                if (_pending.First == null)
                {
                    continue;
                }

                mediaPath = _pending.First.Value;
                _pending.RemoveFirst();
            }

            string thumbPath = null;

            try
            {
                // A null result counts as skipped, just as an exception does.
                thumbPath = await _generator.EnsureThumbnailAsync(mediaPath, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Exits before the removal below, so the path stays in _itemChunks and in its
                // chunk.
                break;
            }
            catch (Exception ex)
            {
                // A failed item is not requeued: it falls through to the removal below and leaves
                // the queue.
                _logger.LogWarning(ex, "Thumbnail failed for {MediaPath}", mediaPath);
            }

            lock (_lock)
            {
                if (thumbPath == null)
                {
                    _skippedCount++;
                }
                else
                {
                    _createdCount++;
                }

                // Removing the path from its chunk and marking the chunk dirty makes the next Save
                // shrink or delete that chunk's file.
                if (_itemChunks.Remove(mediaPath, out var chunk))
                {
                    chunk.Paths.Remove(mediaPath);
                    chunk.Dirty = true;
                }

                // Idle is signalled only when no item remains at all, including ones other workers
                // are still processing. The completion check logs once per drain.
                if (_itemChunks.Count == 0 && !_idle.Task.IsCompleted)
                {
                    _logger.LogInformation(
                        "Thumbnail queue empty: {Created} created, {Skipped} without thumbnail since start (see warnings for reasons)",
                        _createdCount,
                        _skippedCount);

                    _idle.TrySetResult();
                }
            }
        }
    }

    /// <summary>
    /// Writes the modified chunks to disk (tmp file + atomic move) per chunk: a
    /// chunk emptied by the workers becomes a bounded rewrite, fully processed
    /// chunks are deleted. Concurrent calls (timer, Stop, shutdown) are serialized.
    /// </summary>
    private void Save()
    {
        lock (_saveLock)
        {
            var dirtyChunks = new List<(int Number, List<string> Paths, string Source)>();

            lock (_lock)
            {
                // Until a load has run, the on-disk state is unknown, so nothing is written.
                if (!_loaded)
                {
                    return;
                }

                foreach (var chunk in _chunks.Values.Where(c => c.Dirty).ToList())
                {
                    // Cleared before writing, so a change made while files are being written marks
                    // the chunk dirty again for the next save.
                    chunk.Dirty = false;

                    // An emptied chunk is forgotten and its file deleted. The append chunk is the
                    // exception: it stays in memory to take further items, though WriteChunk still
                    // deletes its file while it is empty.
                    if (chunk.Paths.Count == 0 && chunk != _appendChunk)
                    {
                        _chunks.Remove(chunk.Number);
                        dirtyChunks.Add((chunk.Number, null, chunk.FilePath));
                    }
                    else
                    {
                        // Paths are copied so the write outside _lock never sees the workers'
                        // concurrent removals.
                        dirtyChunks.Add((chunk.Number, chunk.Paths.ToList(), chunk.FilePath));
                    }

                    // From here on the prefix-based name is the chunk's file; the old name travels
                    // as Source so WriteChunk can delete it.
                    chunk.FilePath = GetChunkFilePath(chunk.Number);
                }
            }

            // Disk I/O runs outside _lock, so Enqueue and the workers are not blocked by writes.
            foreach (var (number, paths, sourcePath) in dirtyChunks)
            {
                WriteChunk(number, paths, sourcePath);
            }

            if (dirtyChunks.Count > 0)
            {
                _logger.LogDebug("Thumbnail queue saved: {Files} file(s) written or deleted", dirtyChunks.Count);
            }
        }
    }

    private void WriteChunk(int number, List<string> paths, string sourcePath = null)
    {
        var path = GetChunkFilePath(number);

        try
        {
            // Null paths mean a removed chunk, and an empty list means the emptied append chunk;
            // both delete the file.
            if (paths == null || paths.Count == 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            else
            {
                Directory.CreateDirectory(_directory);

                // Writing to a .tmp sibling and then moving it over the target keeps a crash from
                // leaving a half-written file under the chunk's real name.
                var tempPath = path + ".tmp";
                _pcdtFileService.Write(tempPath, RootPcdtFileConstants.FileType.ThumbnailQueue, new ThumbnailQueueData { MediaPaths = paths });
                File.Move(tempPath, path, overwrite: true);
            }

            // The chunk now lives under its real prefix-based name: drop the
            // legacy or previously-prefixed file it was loaded from.
            if (sourcePath != null &&
                !string.Equals(sourcePath, path, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(sourcePath))
            {
                // For example, a chunk loaded from "queue-003.pcdata" is written as
                // "queue-003.pxf", and the .pcdata file is then deleted.
                File.Delete(sourcePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save thumbnail queue file {FilePath}", path);

            // Retry at the next periodic save.
            lock (_lock)
            {
                // Taken inside _saveLock, matching the lock order in Save. A chunk still tracked
                // is re-marked dirty so the timer retries the write.
                if (_chunks.TryGetValue(number, out var chunk))
                {
                    chunk.Dirty = true;
                }
            }
        }
    }

    private static TaskCompletionSource CreateCompletedIdle()
    {
        // Starts completed so that WhenIdleAsync returns at once on a queue that has never held
        // work.
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        idle.SetResult();
        return idle;
    }

    /// <summary>
    /// Chunk state is read and written only while _lock is held.
    /// </summary>
    private sealed class Chunk
    {
        public Chunk(int number)
        {
            Number = number;
            Paths = new List<string>();
        }

        public int Number { get; }

        /// <summary>
        /// Paths still unfinished in this chunk, in the order they were added; this list is what
        /// its file stores.
        /// </summary>
        public List<string> Paths { get; }

        /// <summary>Items appended to this chunk since it was opened.</summary>
        public int Appended { get; set; }

        /// <summary>File currently on disk for this chunk (may be renamed on the next save).</summary>
        public string FilePath { get; set; }

        public bool Dirty { get; set; }
    }
}
