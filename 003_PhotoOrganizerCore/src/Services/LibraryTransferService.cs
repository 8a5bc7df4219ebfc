/*
 * Copies a caller-supplied list of media files into a target library and reports, for each source,
 * whether its copy landed. It first registers or fetches the library entry, then works out a date
 * taken and a destination folder for every source. Those files go through one of two directory
 * organizer calls, chosen by the library's layout. Each expected destination path is then checked
 * on disk. Files that exist there become content entries, which feed the run statistics, the
 * library content index and, if present, the recent sync list, in that order.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Copies originals from user picked source files into a target library through the shared organize pipeline.
/// </summary>
public class LibraryTransferService : ILibraryTransferService
{
    #region fields

    private readonly IMediaProcessor _mediaProcessor;
    private readonly IDirectoryOrganizer _directoryOrganizer;
    private readonly ILibraryService _libraryService;
    private readonly ILibraryStatisticsService _libraryStatisticsService;
    private readonly ILibraryContentService _libraryContentService;
    /// <summary>
    /// Both optional services are null when not supplied, and every use goes through ?., so a
    /// transfer still runs with no feature gate and no recent sync list.
    /// </summary>
    private readonly IFeatureGateService? _featureGateService;
    private readonly IRecentSyncService? _recentSyncService;

    #endregion

    #region constructors

    public LibraryTransferService(
        IMediaProcessor mediaProcessor,
        IDirectoryOrganizer directoryOrganizer,
        ILibraryService libraryService,
        ILibraryStatisticsService libraryStatisticsService,
        ILibraryContentService libraryContentService,
        IFeatureGateService? featureGateService = null,
        IRecentSyncService? recentSyncService = null)
    {
        _mediaProcessor = mediaProcessor;
        _directoryOrganizer = directoryOrganizer;
        _libraryService = libraryService;
        _libraryStatisticsService = libraryStatisticsService;
        _libraryContentService = libraryContentService;
        _featureGateService = featureGateService;
        _recentSyncService = recentSyncService;
    }

    #endregion

    #region functions

    /// <summary>
    /// Copies the given originals into <paramref name="targetLibraryPath"/>, registering it as a library first.
    /// </summary>
    public async Task<LibraryTransferResult> CopyToLibraryAsync(
        IReadOnlyList<string> sourceFilePaths,
        string targetLibraryPath,
        CancellationToken cancellationToken)
    {
        // Entitlement check
        // Fail fast at the core's public entry point
        _featureGateService?.Check(ProductFeature.InterLibraryTransfer);

        // Each entry of sourceFilePaths ends up in exactly one of FailedSourcePaths or
        // SucceededSourcePaths; a path listed twice is handled, and reported, twice.
        LibraryTransferResult result = new LibraryTransferResult();

        // One history object covers the whole run: the organizer calls add to its ErrorFiles, and
        // RecordRun receives it at the end. SourceDirectory stays empty because the sources are
        // separate files, not one folder.
        ProcessingHistory history = new ProcessingHistory
        {
            StartTime = DateTime.Now,
            SourceDirectory = string.Empty,
            DestinationDirectory = targetLibraryPath
        };

        // Capture the existing entry so we know its layout
        LibraryEntry targetLibrary = _libraryService.AddOrGet(targetLibraryPath, out bool _, LibraryLayout.ByDate);
        // Only the Pool layout switches to flat copying; every other layout builds a per-date
        // folder.
        bool isChangeLayout = targetLibrary.Layout == LibraryLayout.Pool;

        List<PhotoFileWithDestination> photosToProcess = new List<PhotoFileWithDestination>();
        foreach (string sourceFilePath in sourceFilePaths)
        {
            DateTime dateTaken;
            try
            {
                // When the media metadata has no date, the file's last write time is used. If
                // either call throws, for example on a missing or locked file, the source is
                // marked failed with its message and is never passed to the organizer.
                dateTaken = _mediaProcessor.ExtractDateTaken(sourceFilePath) ?? File.GetLastWriteTime(sourceFilePath);
            }
            catch (Exception ex)
            {
                result.FailedSourcePaths.Add(sourceFilePath);
                result.ErrorMessages.Add($"{sourceFilePath}: {ex.Message}");
                continue;
            }

            string destinationFolder;
            try
            {
                // Pool layout keeps each original flat at the library root
                destinationFolder = isChangeLayout
                    ? targetLibraryPath
                    : _mediaProcessor.BuildDestinationFolder(targetLibraryPath, dateTaken);
            }
            catch (Exception ex)
            {
                result.FailedSourcePaths.Add(sourceFilePath);
                result.ErrorMessages.Add($"{sourceFilePath}: {ex.Message}");
                continue;
            }

            // DateTaken is always set here, which is why the later DateTaken!.Value cannot be
            // null.
            photosToProcess.Add(new PhotoFileWithDestination
            {
                SourcePath = sourceFilePath,
                DestinationFolder = destinationFolder,
                DateTaken = dateTaken,
                IsDuplicate = false
            });
        }

        // Resolved final name per file in pool layout
        // Null in date layout where the organizer keeps names as they are
        Dictionary<string, string>? finalNameBySource = null;
        if (photosToProcess.Count > 0)
        {
            if (isChangeLayout)
            {
                VirtualDirectory poolResult = await _directoryOrganizer.OrganizeMediaPoolAsync(
                    photosToProcess,
                    history,
                    cancellationToken);

                // Grouping by source path with a case-insensitive comparer, and keeping the first
                // name, stops ToDictionary from throwing when the pool result lists one source
                // more than once.
                finalNameBySource = poolResult.MediaFiles
                    .GroupBy(m => m.SourcePath, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().FileName, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                await _directoryOrganizer.OrganizeMediaAsync(photosToProcess, history, cancellationToken);
            }
        }

        history.EndTime = DateTime.Now;
        // Organizer errors follow the per-file date and folder errors that were already collected
        // in the loop above.
        result.ErrorMessages.AddRange(history.ErrorFiles);
        List<LibraryContentEntry> contentEntries = new List<LibraryContentEntry>();
        int runPhotos = 0;
        int runVideos = 0;
        foreach (PhotoFileWithDestination photo in photosToProcess)
        {
            // Determine the final file path double check whether its physically exists
            string fileName = (finalNameBySource != null && finalNameBySource.TryGetValue(photo.SourcePath, out string? resolved))
                ? resolved
                : Path.GetFileName(photo.SourcePath);
            string destinationFilePath = Path.Combine(photo.DestinationFolder, fileName);

            // Success is judged only by whether the expected file exists, so a source the
            // organizer skipped counts as failed, and a file already sitting at that path counts
            // as succeeded.
            if (!File.Exists(destinationFilePath))
            {
                result.FailedSourcePaths.Add(photo.SourcePath);
                continue;
            }

            result.SucceededSourcePaths.Add(photo.SourcePath);

            // Prepare library/sync data
            bool isVideo = _mediaProcessor.IsVideo(destinationFilePath);
            if (isVideo)
            {
                runVideos++;
            }
            else
            {
                runPhotos++;
            }
            long fileSizeBytes = 0;
            try
            {
                fileSizeBytes = new FileInfo(destinationFilePath).Length;
            }
            catch
            {
                // Do not block the sync record when the size is unavailable
            }

            contentEntries.Add(new LibraryContentEntry
            {
                FilePath = destinationFilePath,
                FileName = Path.GetFileName(destinationFilePath),
                TakenDateUtc = photo.DateTaken!.Value.ToUniversalTime(),
                ThumbPath = InternalFolderHelper.GetThumbnailPath(destinationFilePath),
                FileSizeBytes = fileSizeBytes,
                IsVideo = isVideo
            });
        }

        // Record run statistics and register the new content
        if (contentEntries.Count > 0)
        {
            // Statistics and content are recorded only when at least one file landed, so a run
            // where every file failed leaves the library records untouched.
            history.TotalPhotosInRun = runPhotos;
            history.TotalVideosInRun = runVideos;
            _libraryStatisticsService.RecordRun(targetLibrary, history);

            IReadOnlyList<LibraryContentEntry> addedEntries = _libraryContentService.AddEntries(targetLibraryPath, contentEntries);

            // The recent sync list is built from what AddEntries returns, not from contentEntries,
            // so it only holds entries the content service reports as added; Source "transfer"
            // tags where they came from.
            _recentSyncService?.AddEntries(addedEntries.Select(e => new SyncedPhotoEntry
            {
                FilePath = e.FilePath,
                FileName = e.FileName,
                ThumbPath = e.ThumbPath,
                ReceivedAtUtc = DateTime.UtcNow,
                DeviceId = string.Empty,
                FileSizeBytes = e.FileSizeBytes,
                LibraryId = targetLibrary.Id,
                Source = "transfer"
            }));
        }

        return result;
    }

    #endregion
}
