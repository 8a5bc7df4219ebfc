/*
 * Compares every media file under a source folder with the library it was imported into and
 * returns a report of missing, relocated, altered or unreadable copies. VerifyAsync lists the
 * source media and, once, builds a name-and-size lookup, a path-keyed map of index entries and a
 * set of deleted paths. It then runs VerifyOneFile over the source files in parallel. Each file is
 * looked for at the folder the import would have chosen: a present copy goes through size, index,
 * date and optional SHA-256 checks, and an absent one is searched for by name and size elsewhere.
 * Issues and verification stamps collect in concurrent bags shared by all workers, and stamps are
 * written to the index in locked batches plus a final flush.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Re-verifies the complete output of an import against its source: which source media
/// did not arrive in the library, or arrived altered (size / capture date / checksum).
///
/// The source is always complete, so a source file with no library entry simply was never
/// copied - the genuine remainder of an interrupted import (or a file deleted afterwards).
/// For the common case - every file in place, name, size and date unchanged - the check
/// trusts the persisted index and opens zero library files (path lookup only).
/// </summary>
public sealed class ImportVerificationService : IImportVerificationService
{
    private readonly IMediaProcessor _mediaProcessor;
    private readonly ILibraryService _libraryService;
    private readonly ILibraryContentService _libraryContentService;
    private readonly IThumbnailQueue _thumbnailQueue;
    private readonly ILogger<ImportVerificationService> _logger;

    /// <summary>
    /// Number of pending stamps at which a worker flushes mid-run, so a long run persists its
    /// proofs as it goes rather than only at the end.
    /// </summary>
    private const int StampFlushBatchSize = 100;
    /// <summary>
    /// Shared by every parallel worker and by the final flush after the loop, so only one
    /// drain-and-write runs at a time.
    /// </summary>
    private readonly object _stampFlushGate = new();

    public ImportVerificationService(
        IMediaProcessor mediaProcessor,
        ILibraryService libraryService,
        ILibraryContentService libraryContentService,
        IThumbnailQueue thumbnailQueue,
        ILogger<ImportVerificationService> logger)
    {
        _mediaProcessor = mediaProcessor;
        _libraryService = libraryService;
        _libraryContentService = libraryContentService;
        _thumbnailQueue = thumbnailQueue;
        _logger = logger;
    }

    /// <summary>
    /// Missing folders throw before any work starts. The lookups are built once and only read by
    /// the workers, while the counters go through Interlocked because up to four callbacks run at
    /// once. Cancellation is caught rather than rethrown: a report is still returned, with Canceled
    /// set.
    /// </summary>
    public async Task<ImportVerificationReport> VerifyAsync(
        string sourceDirectory,
        string libraryDirectory,
        ImportVerificationOptions options,
        IProgress<ImportVerificationProgress>? progress = null,
        IProgress<ImportVerificationFileResult>? fileResults = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!Directory.Exists(sourceDirectory))
            throw new DirectoryNotFoundException($"Source directory not found: {sourceDirectory}");
        if (!Directory.Exists(libraryDirectory))
            throw new DirectoryNotFoundException($"Library directory not found: {libraryDirectory}");

        // Duration is measured from here, so it includes source enumeration and building the
        // lookups.
        var startedAt = DateTime.UtcNow;

        // The whole source list is materialized first, so the total is known for every progress
        // report before any file is checked.
        var sourceFiles = EnumerateSourceMedia(sourceDirectory);
        var total = sourceFiles.Count;

        // Pool layout keeps every file flat in the library root; any other template buckets
        // files by capture date. Expected locations follow this - the source alone cannot
        // tell which layout the import used.
        var isPoolLayout = _libraryService.FindByPath(libraryDirectory)?.Layout == LibraryLayout.Pool;

        // When the library has no index, entriesByPath comes back empty, so every copy found at
        // its expected path then gets the full date and checksum check.
        var libraryLookup = BuildLibraryLookup(libraryDirectory, out var entriesByPath);
        // Empty when there is no index, so in that case no missing file is ever ignored.
        var tombstonedPaths = BuildTombstoneSet(libraryDirectory);
        _logger.LogInformation(
            "Import verification started: {Total} source files, library {Library}, checksum {Checksum}",
            total, libraryDirectory, options.IncludeChecksum);

        var issues = new ConcurrentBag<ImportVerificationIssue>();
        var stamps = new ConcurrentBag<LibraryVerificationStamp>();
        // processed also becomes the scanned count when the run is canceled.
        var processed = 0;
        var verifiedFiles = 0;
        var errorFiles = 0;
        var alreadyVerified = 0;
        var ignoredDeleted = 0;
        var canceled = false;

        // Full-image and hash reads are I/O-bound on whatever disk the source lives on
        // (SD cards especially) - a couple of readers is about the limit.
        var degree = options.IncludeChecksum ? 2 : 4;

        var parallelOptions = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = degree
        };

        try
        {
            // The body does all its work synchronously and returns a completed ValueTask, so each
            // worker holds its slot until that file's reads finish.
            await Parallel.ForEachAsync(sourceFiles, parallelOptions, (sourcePath, ct) =>
            {
                // Checked before each file so a cancel stops new work; the exception leaves
                // ForEachAsync and is caught below.
                ct.ThrowIfCancellationRequested();

                var fileName = Path.GetFileName(sourcePath);
                var outcome = VerifyOneFile(sourcePath, libraryDirectory, isPoolLayout,
                    libraryLookup, entriesByPath, tombstonedPaths, options, issues, stamps, fileResults);

                // done counts completed files including this one, e.g. 37 of 120, whichever file
                // happened to finish first.
                var done = Interlocked.Increment(ref processed);
                // Each file lands in exactly one counter, so verified + already verified + errors
                // + ignored always equals processed. A file with only non-error issues counts as
                // Verified.
                switch (outcome)
                {
                    case FileOutcome.Verified:
                        Interlocked.Increment(ref verifiedFiles);
                        break;
                    case FileOutcome.AlreadyVerified:
                        Interlocked.Increment(ref alreadyVerified);
                        break;
                    case FileOutcome.Error:
                        Interlocked.Increment(ref errorFiles);
                        break;
                    case FileOutcome.Ignored:
                        Interlocked.Increment(ref ignoredDeleted);
                        break;
                }

                // Count is read without the lock, so several workers may call FlushStamps
                // together; the lock makes them run one after another, and one that finds the bag
                // empty writes nothing.
                if (stamps.Count >= StampFlushBatchSize)
                    FlushStamps(libraryDirectory, stamps);

                progress?.Report(new ImportVerificationProgress(done, total, fileName));
                return ValueTask.CompletedTask;
            });
        }
        catch (OperationCanceledException)
        {
            canceled = true;
            _logger.LogInformation("Import verification canceled after {Done}/{Total} files", processed, total);
        }

        // Persist whatever was proven, including on cancellation - a resumed run only
        // re-reads what isn't stamped already.
        FlushStamps(libraryDirectory, stamps);

        // On cancellation TotalScanned is processed, e.g. 40 when stopped after 40 of 120, so the
        // four counts still add up to it.
        var report = new ImportVerificationReport
        {
            SourceDirectory = sourceDirectory,
            LibraryDirectory = libraryDirectory,
            TotalScanned = canceled ? processed : total,
            VerifiedCount = verifiedFiles,
            AlreadyVerifiedCount = alreadyVerified,
            ErrorFileCount = errorFiles,
            IgnoredDeletedCount = ignoredDeleted,
            ChecksumEnabled = options.IncludeChecksum,
            Canceled = canceled,
            Duration = DateTime.UtcNow - startedAt,
            Issues = issues.ToList()
        };

        _logger.LogInformation(
            "Import verification completed: {Verified} verified, {Resumed} already verified, {Errors} errors out of {Total}",
            report.VerifiedCount, report.AlreadyVerifiedCount, report.ErrorFileCount, report.TotalScanned);

        return report;
    }

    /// <summary>Finds the source's expected spot in the library and verifies the copy, or - when
    /// the source has none - reports it absent (or present elsewhere).</summary>
    private FileOutcome VerifyOneFile(
        string sourcePath,
        string libraryDirectory,
        bool isPoolLayout,
        IReadOnlyDictionary<FileSignature, List<string>> libraryLookup,
        IReadOnlyDictionary<string, LibraryContentEntry> entriesByPath,
        IReadOnlySet<string> tombstonedPaths,
        ImportVerificationOptions options,
        ConcurrentBag<ImportVerificationIssue> issues,
        ConcurrentBag<LibraryVerificationStamp> stamps,
        IProgress<ImportVerificationFileResult>? fileResults)
    {
        // fileHasError alone decides the outcome; issues whose IsError is false only set the
        // Warning status in the per-file recap.
        var fileHasError = false;
        var fileSawWarning = false;
        ImportVerificationIssueType? worstIssue = null;
        string? copyPath = null;    // the matched library copy, when one was found
        // Every issue for this file goes through add, which records it in the shared bag and
        // updates the per-file flags that decide the outcome and status.
        Action<ImportVerificationIssueType, string?, string?> add = (type, libraryPath, detail) =>
        {
            var issue = new ImportVerificationIssue
            {
                SourcePath = sourcePath,
                LibraryPath = libraryPath,
                Type = type,
                Detail = detail
            };
            issues.Add(issue);
            if (issue.IsError)
                fileHasError = true;
            TrackOutcome(issue);
        };

        // Tally + carry the file's copy along for the per-file recap. The first issue wins.
        void TrackOutcome(ImportVerificationIssue issue)
        {
            if (issue.LibraryPath != null)
                copyPath = issue.LibraryPath;
            if (issue.IsError)
                worstIssue ??= issue.Type;
            else
            {
                fileSawWarning = true;
                worstIssue ??= issue.Type;
            }
        }

        try
        {
            var fileName = Path.GetFileName(sourcePath);
            // If reading the source's length or date throws, the catch below records a ReadError
            // with no library path.
            var sourceLength = new FileInfo(sourcePath).Length;
            // Falling back to the last-write time means a file without capture metadata still maps
            // to a dated folder.
            var sourceDateTaken = _mediaProcessor.ExtractDateTaken(sourcePath)
                                 ?? File.GetLastWriteTime(sourcePath);

            // Where the import, when it ran, put this file.
            var expectedDir = isPoolLayout
                ? libraryDirectory
                : _mediaProcessor.BuildDestinationFolder(libraryDirectory, sourceDateTaken);
            // In Pool layout the expected path is the library root plus the file name. Otherwise
            // it is the folder BuildDestinationFolder returns for the source's date, plus the same
            // name.
            var expectedPath = Path.Combine(expectedDir, fileName);

            // The fast path: the copy is exactly where the importer put it.
            if (File.Exists(expectedPath))
            {
                // Set before the checks, so the recap names the copy even when no issue is
                // recorded.
                copyPath = expectedPath;
                var outcome = VerifyCopyAtExpectedLocation(sourcePath, expectedPath, sourceLength,
                    sourceDateTaken, entriesByPath, options, add, stamps);
                // If an error issue was raised on the way to AlreadyVerified, the file falls
                // through and is reported as Error instead; a Verified outcome also falls through
                // to the common recap.
                if (outcome == FileOutcome.AlreadyVerified && !fileHasError)
                {
                    fileResults?.Report(new ImportVerificationFileResult
                    {
                        SourcePath = sourcePath,
                        LibraryPath = expectedPath,
                        Status = ImportVerificationFileStatus.AlreadyVerified
                    });
                    return FileOutcome.AlreadyVerified;
                }
            }
            else
            {
                // A source file tombstoned in the library was deliberately removed - stay silent.
                if (tombstonedPaths.Contains(NormalizePath(expectedPath)))
                    return FileOutcome.Ignored;

                // The expected spot has nothing under this name: the file was never copied (the
                // genuine remainder of an interrupted import), it was deleted or renamed since,
                // or it sits elsewhere in the library.
                VerifyAbsentFromExpectedLocation(fileName, sourceLength, libraryLookup, add);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure reading either file, hashing included, becomes a ReadError carrying the
            // exception message; cancellation passes through and stops the loop.
            _logger.LogWarning(ex, "Verification read error for {File}", sourcePath);
            add(ImportVerificationIssueType.ReadError, null, ex.Message);
        }

        // An error issue makes the file an Error, while missing-but-harmless findings still leave
        // it Verified.
        var outcome2 = fileHasError ? FileOutcome.Error : FileOutcome.Verified;

        if (fileResults != null)
        {
            // Error outranks Warning, which outranks Verified. IssueType carries the first
            // recorded issue type and is dropped when the status is Verified.
            var status = fileHasError
                ? ImportVerificationFileStatus.Error
                : fileSawWarning
                    ? ImportVerificationFileStatus.Warning
                    : ImportVerificationFileStatus.Verified;
            fileResults.Report(new ImportVerificationFileResult
            {
                SourcePath = sourcePath,
                LibraryPath = copyPath,
                Status = status,
                IssueType = status == ImportVerificationFileStatus.Verified ? null : worstIssue
            });
        }

        return outcome2;
    }

    /// <summary>The source has a copy at its expected library path: confirm the copy is intact
    /// and, when it checks out, stamp it into the index without re-reading it next time.</summary>
    private FileOutcome VerifyCopyAtExpectedLocation(
        string sourcePath,
        string destinationPath,
        long sourceLength,
        DateTime sourceDateTaken,
        IReadOnlyDictionary<string, LibraryContentEntry> entriesByPath,
        ImportVerificationOptions options,
        Action<ImportVerificationIssueType, string?, string?> add,
        ConcurrentBag<LibraryVerificationStamp> stamps)
    {
        // Size is compared before the index lookup, so a copy whose size changed is caught even
        // when its index entry says it was verified.
        var libraryLength = new FileInfo(destinationPath).Length;
        if (libraryLength != sourceLength)
        {
            add(ImportVerificationIssueType.SizeMismatch, destinationPath,
                $"source {sourceLength} bytes vs copy {libraryLength} bytes");
            return FileOutcome.Error;
        }

        // An index entry already verified against its source settles it.
        if (entriesByPath.TryGetValue(NormalizePath(destinationPath), out var entry)
            && entry.VerifiedWithSource)
        {
            // For an entry already verified, the date and hash checks are skipped; only size and
            // thumbnail are re-checked.
            RequeueThumbnailIfMissing(destinationPath, add);
            return FileOutcome.AlreadyVerified;
        }

        // The library copy must carry the source's own date, as a calendar day. A different
        // day means the copy was replaced by an unrelated file with the same name and size.
        // No metadata at all can't be compared; the size check has to do.
        var libraryDateTaken = _mediaProcessor.ExtractDateTaken(destinationPath);
        // Only the calendar day is compared: 09:30 and 14:00 on the same day pass, while a copy
        // dated one day later is flagged.
        if (libraryDateTaken is { } capturedDate
            && capturedDate.Date != sourceDateTaken.Date)
        {
            add(ImportVerificationIssueType.MetadataMismatch, destinationPath,
                $"source {sourceDateTaken:yyyy-MM-dd} vs copy {capturedDate:yyyy-MM-dd}");
            return FileOutcome.Error;
        }

        // Stays null when checksums are off, which also means no stamp is recorded for this copy.
        string? hash = null;
        if (options.IncludeChecksum)
        {
            // Both files are read in full; an I/O failure propagates to VerifyOneFile's catch as a
            // ReadError.
            var sourceHash = ComputeHash(sourcePath);
            var libraryHash = ComputeHash(destinationPath);
            if (!string.Equals(sourceHash, libraryHash, StringComparison.Ordinal))
            {
                add(ImportVerificationIssueType.ChecksumMismatch, libraryHash == null ? null : destinationPath,
                    $"source {sourceHash} vs copy {libraryHash}");
                return FileOutcome.Error;
            }
            // Equal to the source hash at this point, so the stamp records the content both files
            // share.
            hash = libraryHash;
        }

        // Runs only after every content check passed; a failed copy returns early without a
        // thumbnail check.
        RequeueThumbnailIfMissing(destinationPath, add);

        // Checks out: prove it without the next check having to re-read it.
        if (hash != null)
            stamps.Add(new LibraryVerificationStamp(destinationPath, hash));

        return FileOutcome.Verified;
    }

    /// <summary>Nothing under this name sits at the source's expected library path: either the
    /// file was deleted or renamed since the import, it never arrived (interrupted import), or
    /// it landed in another folder - located by identical name and size, else reported missing
    /// outright. No file is opened.</summary>
    private void VerifyAbsentFromExpectedLocation(
        string fileName,
        long sourceLength,
        IReadOnlyDictionary<FileSignature, List<string>> libraryLookup,
        Action<ImportVerificationIssueType, string?, string?> add)
    {
        // The match is by file name and byte length only. The first listed path that still exists
        // on disk wins, so index entries whose files are gone are passed over.
        var key = new FileSignature(fileName, sourceLength);
        var elsewhere = libraryLookup.TryGetValue(key, out var candidates)
            ? candidates.FirstOrDefault(File.Exists)
            : null;
        if (elsewhere == null)
        {
            // No surviving candidate leaves the issue without a library path, so the recap shows
            // no copy.
            add(ImportVerificationIssueType.MissingFromLibrary, null, null);
            return;
        }

        // The found copy also gets the thumbnail check, which may add a second issue for the same
        // source file.
        add(ImportVerificationIssueType.PresentElsewhere, elsewhere, null);
        RequeueThumbnailIfMissing(elsewhere, add);
    }

    /// <summary>Requeues a thumbnail that's missing on disk, independent of the content stamp:
    /// the stamp state alone can't tell whether the thumbnail actually exists.</summary>
    private void RequeueThumbnailIfMissing(
        string libraryMediaPath,
        Action<ImportVerificationIssueType, string?, string?> add)
    {
        // A failure in the lookup or the enqueue is only logged; it never fails the file or adds
        // an issue.
        try
        {
            if (InternalFolderHelper.GetExistingThumbnailPath(libraryMediaPath) != null)
                return;

            // Queued before the issue is recorded, so the report's ThumbnailMissing entry means a
            // rebuild was requested.
            _thumbnailQueue.Enqueue(libraryMediaPath);
            add(ImportVerificationIssueType.ThumbnailMissing, libraryMediaPath, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Thumbnail check failed for {File}", libraryMediaPath);
        }
    }

    /// <summary>Takes up to 200 of the stamps accumulated so far out of the bag and writes them.
    /// Serialized so concurrent batch threshold crossings can't interleave their writes.</summary>
    private void FlushStamps(string libraryDirectory, ConcurrentBag<LibraryVerificationStamp> stamps)
    {
        lock (_stampFlushGate)
        {
            // Example: with 130 stamps pending, one call takes all 130; the bag gives no ordering
            // guarantee.
            var drained = new List<LibraryVerificationStamp>();
            while (drained.Count < 200 && stamps.TryTake(out var stamp))
                drained.Add(stamp);

            if (drained.Count == 0)
                return;

            try
            {
                // A failed write is only logged, so verification continues and the report is
                // unaffected.
                _libraryContentService.MarkVerified(libraryDirectory, drained);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Verification stamp flush failed for {Library}", libraryDirectory);
            }
        }
    }

    /// <summary>
    /// Walks every subfolder of the source, keeping files IsMedia accepts and skipping paths
    /// InternalFolderHelper places in an internal folder.
    /// </summary>
    private List<string> EnumerateSourceMedia(string sourceDirectory)
    {
        var files = new List<string>();
        foreach (var path in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            if (!_mediaProcessor.IsMedia(path))
                continue;
            if (InternalFolderHelper.IsInInternalFolder(path, sourceDirectory))
                continue;
            files.Add(path);
        }
        return files;
    }

    /// <summary>Paths deliberately removed from this library. A verified source file expected
    /// at one of these is the user's doing, not an import failure - the report skips it.</summary>
    private IReadOnlySet<string> BuildTombstoneSet(string libraryDirectory)
    {
        // Case-insensitive and filled with normalized paths, so it matches the
        // NormalizePath(expectedPath) lookup in VerifyOneFile.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!_libraryContentService.HasIndex(libraryDirectory))
                return set;

            foreach (var entry in _libraryContentService.GetDeletedEntries(libraryDirectory))
                set.Add(NormalizePath(entry.FilePath));
        }
        catch (Exception ex)
        {
            // Entries added before a failure are kept in the returned set.
            _logger.LogWarning(ex, "Tombstone lookup build failed for {Library}", libraryDirectory);
        }

        return set;
    }

    /// <summary>Every media file in the library keyed by signature, plus its persisted index
    /// entry by path (empty when no index exists - everything then gets checked in full).</summary>
    private IReadOnlyDictionary<FileSignature, List<string>> BuildLibraryLookup(
        string libraryDirectory,
        out IReadOnlyDictionary<string, LibraryContentEntry> entriesByPath)
    {
        // Created outside the try so it can be handed back even when building fails.
        var byPath = new Dictionary<string, LibraryContentEntry>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var lookup = new Dictionary<FileSignature, List<string>>();

            // Groups paths by name and size, e.g. two folders each holding IMG_0001.JPG of 2048
            // bytes share one key with two paths. Entries with no file name are skipped.
            void Add(string fileName, long size, string path)
            {
                if (string.IsNullOrEmpty(fileName))
                    return;
                var key = new FileSignature(fileName, size);
                if (!lookup.TryGetValue(key, out var list))
                    lookup[key] = list = new List<string>();
                list.Add(path);
            }

            // With an index, sizes and paths come from it without touching the disk; File.Exists
            // later filters out entries whose files have gone.
            if (_libraryContentService.HasIndex(libraryDirectory))
            {
                // No filter: every indexed entry counts, or its file would be reported missing.
                foreach (var entry in _libraryContentService.GetEntries(libraryDirectory))
                {
                    Add(entry.FileName, entry.FileSizeBytes, entry.FilePath);
                    byPath[NormalizePath(entry.FilePath)] = entry;
                }
            }
            else
            {
                // Without an index, the disk is scanned with the same media and internal-folder
                // filters as the source, and the entry map stays empty.
                foreach (var path in Directory.EnumerateFiles(libraryDirectory, "*", SearchOption.AllDirectories))
                {
                    if (!_mediaProcessor.IsMedia(path))
                        continue;
                    if (InternalFolderHelper.IsInInternalFolder(path, libraryDirectory))
                        continue;
                    Add(Path.GetFileName(path), new FileInfo(path).Length, path);
                }
            }

            entriesByPath = byPath;
            return lookup;
        }
        catch (Exception ex)
        {
            // On failure the lookup is empty, so every absent file is reported missing rather than
            // elsewhere; byPath keeps any entries already read.
            _logger.LogWarning(ex, "Library lookup build failed for {Library}", libraryDirectory);
            entriesByPath = byPath;
            return new Dictionary<FileSignature, List<string>>();
        }
    }

    /// <summary>
    /// Only trailing separators are trimmed. Case differences are handled by the OrdinalIgnoreCase
    /// comparers of the collections that use it, so a path with a trailing separator and a
    /// differently cased one still match.
    /// </summary>
    private static string NormalizePath(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Streams the file through SHA-256; flat memory regardless of file size.</summary>
    private static string ComputeHash(string path)
    {
        // The 1 MiB buffer and SequentialScan suit one forward pass; FileShare.Read lets other
        // readers open the file meanwhile.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
            FileOptions.SequentialScan);
        // ToHexString yields uppercase hex for both files, so the ordinal comparison in the caller
        // compares like with like.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Per-file result that VerifyAsync's switch turns into its counters.
    /// </summary>
    private enum FileOutcome
    {
        Verified,
        AlreadyVerified,
        Error,
        /// <summary>Deliberately removed from the library - excluded from the tallies.</summary>
        Ignored
    }
}
