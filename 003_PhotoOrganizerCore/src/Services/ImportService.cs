using System.IO;

using Microsoft.Extensions.Logging;

using PhotoCleaner.Core.Helpers;

using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Imports already-picked media files into a media library:
/// organizes them into date-based folders and records every successful import in the
/// library's content and the statistics log.
/// </summary>
public class ImportService : IImportService
{
    private readonly IMediaProcessor mediaProcessor;
    private readonly IDirectoryOrganizer directoryOrganizer;
    private readonly ILibraryService libraryService;
    private readonly ILibraryStatisticsService libraryStatisticsService;
    private readonly IStatisticsService statisticsService;
    private readonly ILibraryContentService libraryContentService;
    private readonly IDirectoryConfigService directoryConfigService;
    private readonly IRecentSyncService recentSyncService;
    private readonly ILogger<ImportService>? logger;
    private readonly IFeatureGateService? featureGateService;

	/// <summary>
	/// Raised once per import run that changed the library (>= 1 new file), after all the library
	/// bookkeeping and the ImportRunResult have been finalized. Duplicate-only runs don't raise it.
	/// </summary>
	public event EventHandler<ImportCompletedEventArgs>? ImportCompleted;

    public ImportService(
        IMediaProcessor mediaProcessor,
        IDirectoryOrganizer directoryOrganizer,
        ILibraryService libraryService,
        ILibraryStatisticsService libraryStatisticsService,
        IStatisticsService statisticsService,
        ILibraryContentService libraryContentService,
        IDirectoryConfigService directoryConfigService,
        IRecentSyncService recentSyncService,
        ILogger<ImportService>? logger = null,
        IFeatureGateService? featureGateService = null)
    {
        this.mediaProcessor = mediaProcessor;
        this.directoryOrganizer = directoryOrganizer;
        this.libraryService = libraryService;
        this.libraryStatisticsService = libraryStatisticsService;
        this.statisticsService = statisticsService;
        this.libraryContentService = libraryContentService;
        this.directoryConfigService = directoryConfigService;
        this.recentSyncService = recentSyncService;
        this.logger = logger;
        this.featureGateService = featureGateService;
    }

    public async Task<ImportRunResult> ImportAsync(
        IReadOnlyList<string> sourceFilePaths,
        string targetLibraryPath,
        bool deleteSources,
        Func<ImportFileProgress, Task>? onFileProgress,
        CancellationToken cancellationToken)
    {
        var result = new ImportRunResult { Total = sourceFilePaths.Count };
        var history = new ProcessingHistory
        {
            StartTime = DateTime.Now,
            SourceDirectory = string.Empty,
            DestinationDirectory = targetLibraryPath
        };

        // Resolving (and validating) the library first fails early if the target path is unusable.
        // An existing library keeps its layout (date folders vs flat pool).
        var targetLibrary = libraryService.AddOrGet(targetLibraryPath, out _, LibraryLayout.ByDate);
        bool isFlat = targetLibrary.Layout == LibraryLayout.Pool;

        // .mkv/.webm need the Pro license (no-op outside the proprietary build).
        if (sourceFilePaths.Any(MediaTypeHelper.IsProMediaFile))
        {
            featureGateService?.Check(ProductFeature.ProMediaFormats, "import");
        }

        var photosToProcess = new List<PhotoFileWithDestination>(sourceFilePaths.Count);
        foreach (var path in sourceFilePaths)
        {
            try
            {
                var dateTaken = mediaProcessor.ExtractDateTaken(path) ?? File.GetLastWriteTime(path);
                var destinationFolder = isFlat ? targetLibraryPath : mediaProcessor.BuildDestinationFolder(targetLibraryPath, dateTaken);
                photosToProcess.Add(new PhotoFileWithDestination
                {
                    SourcePath = path,
                    DestinationFolder = destinationFolder,
                    DateTaken = dateTaken,
                    IsDuplicate = false // authoritative duplicate detection happens in OrganizeMediaAsync (Skip mode)
                });
            }
            catch (Exception ex)
            {
                result.Processed++;
                history.ErrorFiles.Add($"{path}: {ex.Message}");
            }
        }

        // Source-deletion safety net, matching the folder-sync flow: when deleting sources, any file
        // OrganizeMediaAsync reports as already present at the destination only gets deleted after its
        // size + timestamp check out against the existing copy — never on the word "Duplicate" alone.
        var verifiedDuplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (deleteSources)
        {
            foreach (var photo in photosToProcess)
            {
                var destFile = Path.Combine(photo.DestinationFolder, Path.GetFileName(photo.SourcePath));
                try
                {
                    if (!File.Exists(destFile))
                        continue;
                    var srcInfo = new FileInfo(photo.SourcePath);
                    var destInfo = new FileInfo(destFile);
                    // Same size and same UTC last-write time as the existing copy.
                    if (srcInfo.Length == destInfo.Length
                        && srcInfo.LastWriteTimeUtc == destInfo.LastWriteTimeUtc)
                    {
                        verifiedDuplicates.Add(photo.SourcePath);
                    }
                }
                catch
                {
                    // Destination unverifiable — don't auto-delete the source.
                }
            }
        }

        // Multiple picked files can share a name (notably two camera cards both containing IMG_0001.jpg,
        // processed in the same batch): each queued entry claims one progress report for its name, in
        // order, so SourcePath is stable no matter how far the copy pipeline ran ahead.
        var pendingByName = photosToProcess.GroupBy(p => Path.GetFileName(p.SourcePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => new Queue<PhotoFileWithDestination>(g), StringComparer.OrdinalIgnoreCase);
        // Serializes the popped-entry -> Processed/callback section against concurrent workers; the heavy
        // copy work outside keeps running in parallel.
        var progressLock = new object();
        async Task Report(int current, int total, string fileName)
        {
            PhotoFileWithDestination? photo = null;
            int reportedProcessed = 0;
            lock (progressLock)
            {
                if (pendingByName.TryGetValue(fileName, out var candidates) && candidates.Count > 0)
                {
                    photo = candidates.Dequeue();
                }
                if (photo != null)
                {
                    result.Processed++;
                    if (photo.IsDuplicate)
                        result.Duplicates++;
                    reportedProcessed = result.Processed;
                }
            }
            if (photo == null)
                return;

            if (onFileProgress != null)
            {
                await onFileProgress(new ImportFileProgress
                {
                    Processed = reportedProcessed,
                    Total = result.Total,
                    FileName = fileName,
                    SourcePath = photo.SourcePath,
                    DestinationRelativePath = isFlat ? string.Empty : Path.GetRelativePath(targetLibraryPath, photo.DestinationFolder),
                    IsDuplicate = photo.IsDuplicate
                });
            }
            cancellationToken.ThrowIfCancellationRequested();
        }

        bool wasStopped = false;
        // Import honors the configured verification level.
        var verification = directoryConfigService.GetApplicationSettings().CopyVerification;

        // Reused as a dictionary: source path -> final library filename (mirrors SyncService). In flat pools the
        // name is the collision-suffixed destination filename.
        Dictionary<string, string>? finalNameBySource = null;
        if (photosToProcess.Count > 0)
        {
            try
            {
                if (isFlat)
                {
                    // Flat pool (photos & videos mixed). The key is the source
                    // path, not the filename: two picked files can share a name (e.g. IMG_0001.jpg from two
                    // different folders/cards), which would collide by filename.
                    var byDate = await directoryOrganizer.OrganizeMediaPoolAsync(
                        photosToProcess,
                        history,
                        cancellationToken,
                        Report,
                        DuplicateHandling.Skip,
                        verification);
                    finalNameBySource = byDate.MediaFiles
                        .GroupBy(m => m.SourcePath, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First().FileName, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    await directoryOrganizer.OrganizeMediaAsync(
                        photosToProcess,
                        history,
                        cancellationToken,
                        Report,
                        DuplicateHandling.Skip,
                        verification);
                }
            }
            catch (OperationCanceledException)
            {
                wasStopped = true; // report whatever copied before the cancellation
            }
        }

        history.EndTime = DateTime.Now;
        result.Stopped = wasStopped;
        result.Failed = history.ErrorFiles.Count;
        // Defensive clamp: a progress callback that doesn't match exactly one queued entry would push Processed past Total.
        result.Processed = Math.Min(result.Total, result.Processed);

        var contentEntries = new List<LibraryContentEntry>();
        int totalPhotosInRun = 0;
        int totalVideosInRun = 0;

        foreach (var photo in photosToProcess)
        {
            var finalFileName = finalNameBySource != null && finalNameBySource.TryGetValue(photo.SourcePath, out var renamed)
                ? renamed
                : Path.GetFileName(photo.SourcePath);
            string destFile = Path.Combine(photo.DestinationFolder, finalFileName);
            if (!File.Exists(destFile))
                continue; // never actually copied

            bool isVideo = mediaProcessor.IsVideo(destFile);
            long fileSize = 0;
            try
            {
                fileSize = new FileInfo(destFile).Length;
            }
            catch { }

            if (photo.IsDuplicate)
            {
                // Already present under the library root — report it, optionally clean up the source copy,
                // but never touch the library content/statistics.
                if (deleteSources && verifiedDuplicates.Contains(photo.SourcePath))
                {
                    DeleteSource(photo.SourcePath);
                }
                continue;
            }

            // Only report as imported if the copy actually pipelined through the destination:
            // cancellation mid-run leaves later files copied-but-never-verified, and those must NOT
            // count as imported nor trigger source deletion.
            bool copySucceeded = pendingByName.Values.All(q => !q.Contains(photo));
            if (wasStopped && !copySucceeded)
                continue;

            if (isVideo) totalVideosInRun++; else totalPhotosInRun++;

            result.Imported++;
            result.ImportedBytes += fileSize;
            result.ImportedDestinationPaths.Add(destFile);
            contentEntries.Add(new LibraryContentEntry
            {
                FilePath = destFile,
                FileName = Path.GetFileName(destFile),
                TakenDateUtc = photo.DateTaken!.Value.ToUniversalTime(),
                ThumbPath = InternalFolderHelper.GetThumbnailPath(destFile),
                FileSizeBytes = fileSize,
                IsVideo = isVideo
            });

            if (deleteSources)
            {
                DeleteSource(photo.SourcePath);
            }
        }

        if (contentEntries.Count > 0)
        {
            history.TotalPhotosInRun = totalPhotosInRun;
            history.TotalVideosInRun = totalVideosInRun;
            libraryStatisticsService.RecordRun(targetLibrary, history);
            statisticsService.RecordRun(history);
            var persisted = libraryContentService.AddEntries(targetLibraryPath, contentEntries);
            recentSyncService.AddEntries(persisted.Select(e => ToSyncedEntry(e, targetLibrary.Id)));
        }

		if (result.Imported > 0)
		{
			try { ImportCompleted?.Invoke(this, new ImportCompletedEventArgs(result, targetLibraryPath)); }
			catch (Exception ex) { logger?.LogWarning(ex, "ImportCompleted subscriber failed for {Target}", targetLibraryPath); }
		}

        return result;
    }

    /// <summary>
    /// Builds the RecentSyncService entry for an imported library file — the imported file itself
    /// is the thumbnail source (ThumbPath = InternalFolderHelper.GetThumbnailPath(FilePath)).
    /// </summary>
    private static SyncedPhotoEntry ToSyncedEntry(LibraryContentEntry persistedEntry, string libraryId)
    {
        return new SyncedPhotoEntry
        {
            FilePath = persistedEntry.FilePath,
            FileName = persistedEntry.FileName,
            ThumbPath = persistedEntry.ThumbPath,
            ReceivedAtUtc = DateTime.UtcNow,
            DeviceId = string.Empty,
            FileSizeBytes = persistedEntry.FileSizeBytes,
            LibraryId = libraryId,
            Source = "import"
        };
    }

    /// <summary>
    /// Deletes an imported source file and its thumbnail, then removes it from the content of the
    /// library containing it, if any.
    /// </summary>
    private void DeleteSource(string sourcePath)
    {
        try
        {
            File.Delete(sourcePath);
        }
        catch
        {
            return; // can't reconcile what wasn't deleted
        }

        try
        {
            var thumb = InternalFolderHelper.GetExistingThumbnailPath(sourcePath);
            if (thumb != null && File.Exists(thumb)) File.Delete(thumb);
        }
        catch { }

        var library = libraryService.Libraries.FirstOrDefault(l => IsUnderDirectory(sourcePath, l.DirectoryPath));
        if (library != null)
        {
            libraryContentService.RemoveEntries(library.DirectoryPath, new[] { sourcePath });
        }
    }

    private static bool IsUnderDirectory(string path, string directoryPath)
    {
        var directory = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
    }
}
