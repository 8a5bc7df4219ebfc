/*
 * Copies the media of one source folder into a target library in three reported phases: listing
 * matching files, analysing each one in batches (name-and-size check against the target, date
 * extraction, destination folder), and handing the result to the directory organizer. After that
 * it writes reports, history, statistics and registry entries. RunAsync drives all of it. The
 * running flag, the linked cancellation source, the volatile pause flag and the captured
 * synchronization context are instance state that Pause, Resume and Cancel touch from outside
 * while a run is in flight. Progress is a 0–100 scale: 0–10 listing, 10–70 analysis and 70–100
 * organization and finalizing.
 */
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <inheritdoc />
public class CleanProcessor : ICleanProcessor
{
    #region Fields

    /// <summary>
    /// The injected services are stored as given with no null checks. Only the gate and the
    /// recent-sync service are treated as optional, through null-conditional calls or explicit null
    /// tests.
    /// </summary>
    private readonly IMediaProcessor _mediaProcessor;
    private readonly IDirectoryOrganizer _directoryOrganizer;
    private readonly IMarkdownGenerator _markdownGenerator;
    private readonly IFileSystemService _fileSystemService;
    private readonly IHistoryService _historyService;
    private readonly IMediaImportService _mediaImportService;
    private readonly IDirectoryStatisticsService _directoryStatisticsService;
    private readonly IStatisticsService _statisticsService;
    private readonly ILibraryService _libraryService;
    private readonly ILibraryStatisticsService _libraryStatisticsService;
    private readonly ILibraryContentService _libraryContentService;
    private readonly IRecentSyncService? _recentSyncService;
    /// <summary>
    /// Created fresh for each run, linked to the caller's token, and disposed and cleared in the
    /// finally block. Cancel between runs therefore finds null and does nothing.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Set at the start of RunAsync and cleared only in its finally block. It is the sole guard
    /// against two overlapping runs on one instance.
    /// </summary>
    private bool _isRunning = false;
    /// <summary>
    /// Volatile because Pause and Resume write it from the caller's thread while the detection
    /// loop, the thread-pool parallel body and the organizer callback poll it.
    /// </summary>
    private volatile bool _pauseRequested = false;
    /// <summary>
    /// Captured again at the start of every run. Null on a thread with no synchronization context,
    /// and then both event helpers invoke handlers directly on whatever thread raises them.
    /// </summary>
    private System.Threading.SynchronizationContext? _uiContext;

    /// <summary>
    /// Cumulative-photos ceiling for the Free organize tier: once the total number
    /// of photos processed (as reported by the statistics service) reaches this,
    /// the next run goes through the feature gate. Checked at run start only — a
    /// run that begins under quota completes normally.
    /// </summary>
    private const long FreeOrganizeQuota = 5000;

    /// <summary>
    /// The licensing/entitlement gate. Null when no license layer is wired (then
    /// every entitlement check is skipped — the engine is unrestricted).
    /// </summary>
    private readonly IFeatureGateService? _featureGateService;

    /// <summary>
    /// When true, process multiple files in parallel for better performance.
    /// Set to false for single-threaded mode (more predictable but slower).
    /// </summary>
    public bool UseParallelProcessing { get; set; } = true;

    #endregion

    #region Events

    /// <inheritdoc />
    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    /// <inheritdoc />
    public event EventHandler<ProcessingCompletedEventArgs>? ProcessingCompleted;

    #endregion
    
    #region Properties

    /// <inheritdoc />
    public bool IsRunning => _isRunning;

    /// <inheritdoc />
    public bool IsPaused => _pauseRequested;

    #endregion
    
    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="CleanProcessor"/> class.
    /// </summary>
    /// <param name="mediaProcessor">Media file processor service.</param>
    /// <param name="directoryOrganizer">Directory organization service.</param>
    /// <param name="markdownGenerator">Markdown documentation generator.</param>
    /// <param name="fileSystemService">File system access service.</param>
    /// <param name="historyService">Processing history service.</param>
    /// <param name="mediaImportService">Media import helper service.</param>
    /// <param name="directoryStatisticsService">Directory statistics service.</param>
    /// <param name="statisticsService">Application statistics service.</param>
    /// <param name="libraryService">Organized-library registry.</param>
    /// <param name="libraryStatisticsService">Per-library statistics service.</param>
    /// <param name="libraryContentService">Per-library photo/video registry — fed on every destination organize.</param>
    /// <param name="featureGateService">
    /// The licensing/entitlement gate. Optional so the engine can run without a license layer wired up — when
    /// null, every check is skipped (everything is unrestricted).
    /// </param>
    /// <param name="recentSyncService">
    /// Cross-device recent-sync registry, fed (with <c>source = "organize"</c>) at the end of every successful
    /// destination organize in <see cref="RunAsync"/>. Optional; when null the feed is skipped.
    /// </param>
    public CleanProcessor(
        IMediaProcessor mediaProcessor, 
        IDirectoryOrganizer directoryOrganizer,
        IMarkdownGenerator markdownGenerator,
        IFileSystemService fileSystemService,
        IHistoryService historyService,
        IMediaImportService mediaImportService,
        IDirectoryStatisticsService directoryStatisticsService,
        IStatisticsService statisticsService,
        ILibraryService libraryService,
        ILibraryStatisticsService libraryStatisticsService,
        ILibraryContentService libraryContentService,
        IFeatureGateService? featureGateService = null,
        IRecentSyncService? recentSyncService = null)
    {
        // Only stores the dependencies; nothing is validated or started here.
        _recentSyncService = recentSyncService;
        _mediaProcessor = mediaProcessor;
        _directoryOrganizer = directoryOrganizer;
        _markdownGenerator = markdownGenerator;
        _fileSystemService = fileSystemService;
        _historyService = historyService;
        _mediaImportService = mediaImportService;
        _directoryStatisticsService = directoryStatisticsService;
        _statisticsService = statisticsService;
        _libraryService = libraryService;
        _libraryStatisticsService = libraryStatisticsService;
        _libraryContentService = libraryContentService;
        _featureGateService = featureGateService;
    }
    
    #endregion
    
    #region Public methods
    
    /// <inheritdoc />
    public void Pause()
    {
        // Only raises the flag. The run stops at its next poll point: after each detected file,
        // before each parallel item, after each sequential item, or inside the organizer's
        // per-file callback.
        _pauseRequested = true;
    }

    /// <inheritdoc />
    public void Resume()
    {
        // Clearing the flag releases the waiting loops on their next poll, which comes after at
        // most 50 ms in the parallel body and 100 ms elsewhere.
        _pauseRequested = false;
    }

    /// <inheritdoc />
    public async Task RunAsync(string sourceDirectory, string targetDirectory, DuplicateHandling duplicateHandling,
        bool generateReports, CopyVerificationLevel verificationLevel, ImportMediaFilter filter, CancellationToken token)
    {
        // Rejects a second call while a run is in flight, before any state or history is touched.
        if (_isRunning)
        {
            throw new InvalidOperationException("Processing is already running");
        }
        
        _isRunning = true;

        // Entitlement gate: once the cumulative organized total has reached the
        // Free quota, the run goes through the gate. Left unrestricted when no
        // license layer is wired up (_featureGateService == null means check nothing).
        var totalPhotosOrganized = _statisticsService.GetTotalPhotosProcessed();
        // Example: a reported total of 5000 reaches the ceiling, so the gate is consulted with
        // "5000". A total of 4999 skips the check entirely. The total is read once here, so photos
        // counted during this run never trigger it.
        if (totalPhotosOrganized >= FreeOrganizeQuota)
        {
            // With no gate wired, the null-conditional call does nothing. Otherwise the outcome of
            // the check belongs to the gate.
            _featureGateService?.Check(ProductFeature.OrganizeQuota, totalPhotosOrganized.ToString());
        }
        // Byte-for-byte verification on a destination organize is a Pro feature.
        if (verificationLevel != CopyVerificationLevel.SizeOnly)
        {
            // Any level other than SizeOnly counts as byte-for-byte verification for the gate,
            // whatever the specific level is.
            _featureGateService?.Check(ProductFeature.ByteForByteVerification, "true");
        }

        // Remember the creating thread's sync context so events can be delivered on
        // the UI thread even though the work below runs off it (Task.Run / Parallel.
        // ForEach run on ThreadPool threads). Captured on the UI thread, at run start.
        _uiContext = System.Threading.SynchronizationContext.Current;

        // Fires when either the caller's token or Cancel() fires. Every later poll and
        // token-bearing delay in this method uses this linked token, except for one explicit check
        // of the caller's token after organization.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);

        // Create history for this run
        var history = new ProcessingHistory
        {
            StartTime = DateTime.Now,
            SourceDirectory = sourceDirectory,
            DestinationDirectory = targetDirectory,
            GenerateReports = generateReports
        };

        // Everything from here on is covered by the catch, which reports an unexpected failure as
        // a non-cancelled completion and rethrows. The finally block always clears the running
        // flag and disposes the linked source.
        try
        {
            // List source files
            OnProgressChanged(new ProgressEventArgs
            {
                TotalFiles = 100,
                CurrentFile = "List files",
                CurrentBatch = 1,
                TotalBatches = 3
            });

            // Progress events treat TotalFiles as a fixed 100 and ProcessedFiles as the
            // percentage. ActualFilesProcessed and ActualTotalFiles carry real counts, and
            // CurrentBatch/TotalBatches name the phase (1 listing, 2 analysis, 3 organization)
            // rather than data batches.
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 0,
                CurrentFile = "List files",
                CurrentBatch = 1,
                TotalBatches = 3
            });
            
            // The short delays scattered through the method yield between reports, so the calling
            // context can process posted progress events before heavy work resumes.
            await Task.Delay(10);
            
            // The recursive listing runs on the thread pool. It drops anything inside an internal
            // folder of the source and any extension that the selected filter rejects. ToList
            // fixes the order, and later batches slice the list by index.
            var allPaths = await Task.Run(() =>
            {
                return _fileSystemService.GetFiles(sourceDirectory, "*.*", SearchOption.AllDirectories)
                    .Where(file => !InternalFolderHelper.IsInInternalFolder(file, sourceDirectory))
                    .Where(file => MatchesFilter(file, filter))
                    .ToList();
            });

            // Pro media formats (RAW stills) are a paid capability — probe only
            // when the source actually contains any, so organizing a folder
            // without them never trips the gate.
            if (allPaths.Any(IsProPhotoFile))
            {
                // Probed only when at least one RAW extension is present. Any stops at the first
                // match, so a folder of ordinary photos never consults this gate.
                _featureGateService?.Check(ProductFeature.ProMediaFormats, "organize");
            }

            // Listing is done: 5% on the scale, with the real file count now available for
            // display.
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 5,
                ActualFilesProcessed = 0,
                ActualTotalFiles = allPaths.Count,
                CurrentFile = "List files",
                CurrentBatch = 1,
                TotalBatches = 3
            });
            
            await Task.Delay(10);

            // Cancel after listing ends the run as cancelled with an empty history. No reports,
            // history file or statistics are written on this path.
            if (_cancellationTokenSource.Token.IsCancellationRequested)
            {
                history.EndTime = DateTime.Now;
                OnProcessingCompleted(new ProcessingCompletedEventArgs(history, true));
                return;
            }

            // Build the index of files already present in the target directory
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 7,
                CurrentFile = "Duplicate detection",
                CurrentBatch = 1,
                TotalBatches = 3
            });

            await Task.Delay(10);

            // Turns the import service's already-imported keys into a hash set of name-and-size
            // keys. The comparer instance is returned too, so the source-side set below applies
            // exactly the same case-insensitive equality.
            var (duplicateIndex, comparer) = await Task.Run(() =>
            {
                // Any failure of the import service here propagates to the general catch, which
                // ends the run with an error completion and rethrows.
                var keys = _mediaImportService.GetAlreadyImportedFileKeys(sourceDirectory, targetDirectory, filter);
                var comparerLocal = new PhotoKeyComparer();
                var index = new HashSet<PhotoKey>(
                    Math.Max(0, keys.Count),
                    comparerLocal);
                // Single pass; zero per-file filesystem access once the index is built.
                foreach (var key in keys)
                {
                    // Keys that compare equal collapse into one entry, so a target with the same
                    // name and size in two folders adds only a single index entry.
                    index.Add(new PhotoKey(key.Name, key.Length));
                }
                return (index, comparerLocal);
            });

            // These counters and lists are touched only by the sequential detection pass below, so
            // they need no synchronization.
            int totalPhotosDetected = 0;
            int totalVideosDetected = 0;
            int duplicatesDetected = 0;
            var detectedPhotoFiles = new List<string>();

            // Source-side counters, computed during the detection loop below and
            // stamped onto the history at the end of the analysis phase. They only
            // cover this run's own file list (files that passed MatchesFilter).
            int uniquePhotosInSource = 0;
            int uniqueVideosInSource = 0;
            int sourceDuplicates = 0;
            // Keys (name + size, compared case-insensitively) already seen earlier
            // in this walk of the source.
            var totalFiles = allPaths.Count;
            // Records the first occurrence of each name-and-size key in the source walk. Example:
            // a/IMG_1.jpg and b/img_1.JPG, both 2,000 bytes, share a key. The second one lands in
            // sourceDuplicates instead of the unique counts.
            var sourceSeenIndex = new HashSet<PhotoKey>(
                Math.Max(0, totalFiles),
                comparer);

            // An empty list after filtering ends the run as a normal completion with zero
            // processed. Nothing is written to disk or statistics, even though the target index
            // has already been built.
            if (totalFiles == 0)
            {
                history.EndTime = DateTime.Now;
                history.TotalFilesProcessed = 0;
                OnProcessingCompleted(new ProcessingCompletedEventArgs(history, false));
                return;
            }

            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 10,
                CurrentFile = "Duplicate detection",
                CurrentBatch = 1,
                TotalBatches = 3
            });

            await Task.Delay(10);

            // processedCount sums the files whose date and destination were resolved, across all
            // batches, and becomes TotalFilesProcessed. filesAnalyzedCount counts every listed
            // file, media or not, and drives the 10–70% mapping.
            var processedCount = 0;
            var filesAnalyzedCount = 0;
            
            // Adaptive batch size: process in smaller batches for better memory management
            // and progress feedback. Actual EXIF extraction is parallelized within each batch.
            var batchSize = 10; // Smaller batches for better progress and memory control
            // Example: 23 files in batches of 10 give Ceiling(2.3) = 3 batches of 10, 10 and 3
            // files.
            var totalBatches = (int)Math.Ceiling((double)allPaths.Count / batchSize);
            // Accumulates every resolved file across batches. It is the single input handed to the
            // organizer, the CSV report and the content registry.
            var processedPhotos = new List<PhotoFileWithDestination>();
            // Files skipped because already present in the target library
            // (DuplicateHandling.Skip). Recorded in history.OrganizedFiles after the
            // move so reports stay complete instead of silently dropping them.
            var skippedTargetDupes = new System.Collections.Concurrent.ConcurrentBag<string>();
            // File sizes captured during detection, reused to estimate total bytes for ETA.
            var fileSizeByPath = new System.Collections.Concurrent.ConcurrentDictionary<string, long>(
                StringComparer.OrdinalIgnoreCase);
            // Pool mode: destinations are flat — every file lands directly in the
            // library root instead of being date-organized.
            var isPoolLibrary = _libraryService.FindByPath(targetDirectory)?.Layout == LibraryLayout.Pool;
            // Per-file flag: already present in the target library. Thread-safe
            // because it's read from the parallel EXIF-extraction loop below.
            var duplicateStatus = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(
                StringComparer.OrdinalIgnoreCase);
            
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 10,
                ActualFilesProcessed = 0,
                ActualTotalFiles = totalFiles,
                CurrentFile = "Analyze: Starting analysis...",
                CurrentBatch = 2,
                TotalBatches = 3
            });

            // Each batch runs a sequential detection pass that builds photosToProcess, then a date
            // pass over only those files (parallel or sequential), then merges that batch's
            // results into history.
            for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
            {
                var startIndex = batchIndex * batchSize;
                // Clamps the final, shorter batch to the list end. With 23 files, batch index 2
                // covers indices 20 to 22.
                var endIndex = Math.Min(startIndex + batchSize, allPaths.Count);
                var photosToProcess = new List<string>(endIndex - startIndex);

                // First pass: quick detection and filtering (sequential is efficient here)
                // Detection is fast (path checks, extension checks, file info), so sequential is fine
                for (int i = startIndex; i < endIndex; i++)
                {
                    var file = allPaths[i];
                    
                    // Update progress before processing (maps to 10-70% range for EXIF extraction)
                    filesAnalyzedCount++;
                    // Throttle UI updates: report every second file only.
                    if (filesAnalyzedCount % 2 == 0)
                    {
                        // Maps analysed files onto 10–70%. Example: 12 of 23 files gives 10 +
                        // (int)(12 / 23 × 60) = 10 + (int)31.3 = 41. Only every second file is
                        // reported, so 1 of 23 produces no event.
                        var currentProgressDetection = 10 + (int)((double)filesAnalyzedCount / totalFiles * 60);
                        OnProgressChanged(new ProgressEventArgs 
                        { 
                            TotalFiles = 100,
                            ProcessedFiles = currentProgressDetection,
                            ActualFilesProcessed = filesAnalyzedCount,
                            ActualTotalFiles = totalFiles,
                            CurrentFile = Path.GetFileName(file),
                            CurrentBatch = 2,
                            TotalBatches = 3
                        });
                        await Task.Delay(1);
                    }
                    
                    try
                    {
                        // Files the media processor does not recognise are skipped silently. They
                        // still count towards filesAnalyzedCount but appear in no list, counter or
                        // history entry.
                        if (_mediaProcessor.IsMedia(file))
                        {
                            bool isPhotoFile = _mediaProcessor.IsPhoto(file);
                            // The video test runs only when the file is not a photo. Media that is
                            // neither still goes on to date extraction, but neither type counter
                            // moves.
                            bool isVideoFile = !isPhotoFile && _mediaProcessor.IsVideo(file);

                            if (isPhotoFile)
                            {
                                totalPhotosDetected++;
                            }
                            else if (isVideoFile)
                            {
                                totalVideosDetected++;
                            }

                            detectedPhotoFiles.Add(file);

                            // Length is needed by both the source-side counting below AND the
                            // target-duplicate skip check — read it once, here.
                            var key = default(PhotoKey);
                            bool keyOk = false;
                            bool isFirstSourceOccurrence = false;
                            try
                            {
                                // FileInfo.Name carries no directory, so equally named, equally
                                // sized files in different subfolders produce equal keys. The
                                // length is kept for the byte total used by the ETA.
                                var fileInfo = new FileInfo(file);
                                key = new PhotoKey(fileInfo.Name, fileInfo.Length);
                                fileSizeByPath[file] = fileInfo.Length;
                                keyOk = true;
                                // HashSet.Add returns false for a key already seen, so only the
                                // first occurrence raises a unique counter and is allowed to count
                                // as a target duplicate.
                                if (sourceSeenIndex.Add(key))
                                {
                                    if (isPhotoFile)
                                    {
                                        uniquePhotosInSource++;
                                    }
                                    else if (isVideoFile)
                                    {
                                        uniqueVideosInSource++;
                                    }
                                    isFirstSourceOccurrence = true;
                                }
                                else
                                {
                                    sourceDuplicates++;
                                }
                            }
                            catch
                            {
                                // File info can fail for locked/inaccessible files.
                            }

                            // When FileInfo failed, keyOk stays false. The file is then never
                            // treated as present in the target, gets no size entry, and is missing
                            // from both unique and duplicate counts, but it still proceeds to date
                            // extraction.
                            bool alreadyInTarget = keyOk && duplicateIndex.Contains(key);

                            // Count a file as a duplicate if it already exists in the target folder.
                            // Only count first occurrences in source to avoid double counting.
                            if (alreadyInTarget && isFirstSourceOccurrence)
                            {
                                // Example: two source copies of a name-and-size already in the
                                // target raise this counter once. The second copy goes to
                                // sourceDuplicates instead.
                                duplicatesDetected++;
                            }

                            // Flag the media as a duplicate only when it is already
                            // present in the target library (name + size match).
                            // Repeats within the source are not flagged.
                            var isDuplicate = alreadyInTarget;
                            // Read later, possibly from parallel workers, to stamp IsDuplicate on
                            // each resolved file. Repeats inside the source are never flagged
                            // here.
                            duplicateStatus[file] = isDuplicate;

                            // Under Skip, a file already in the target leaves the pipeline now. It
                            // is reported later as an organized duplicate with no destination.
                            // Under other handling modes it continues, and the organizer receives
                            // duplicateHandling together with the flag.
                            if (duplicateHandling == DuplicateHandling.Skip && alreadyInTarget)
                            {
                                skippedTargetDupes.Add(file);
                                continue;
                            }

                            photosToProcess.Add(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Detection error - skip this file and continue
                        history.FailedFiles.Add(new PhotoFileWithError
                        {
                            FilePath = file,
                            Error = $"Erreur lors de la détection de photo: {ex.Message}"
                        });
                    }

                    // Check for cancellation/pause inside loop
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        // Cancelling mid-detection stops after the current file.
                        // TotalFilesProcessed reflects only earlier batches, and the results of
                        // this batch's detection are dropped along with any reports or statistics.
                        history.EndTime = DateTime.Now;
                        history.TotalFilesProcessed = processedCount;
                        OnProcessingCompleted(new ProcessingCompletedEventArgs(history, true));
                        return;
                    }
                    // Polls every 100 ms and also stops waiting on cancellation. The cancellation
                    // itself is acted on at the next file's check.
                    while (_pauseRequested && !_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        await Task.Delay(100);
                    }
                }

                // Second pass: Parallel EXIF extraction (the bottleneck optimization)
                var photosProcessed = 0;
                // Per-batch concurrent bags, because the parallel body adds to them from several
                // threads. They are merged into history and processedPhotos once, after the batch.
                var batchProcessedPhotos = new System.Collections.Concurrent.ConcurrentBag<PhotoFileWithDestination>();
                var successLocal = new System.Collections.Concurrent.ConcurrentBag<string>();
                var fallbackLocal = new System.Collections.Concurrent.ConcurrentBag<string>();
                var failedLocal = new System.Collections.Concurrent.ConcurrentBag<PhotoFileWithError>();

                // Parallelism bounded by processor count (at most 8)
                if (UseParallelProcessing)
                {
                    // The parallel-processing gate is consulted once per batch whenever parallel
                    // mode is on. This check sits outside the try that follows.
                    _featureGateService?.Check(ProductFeature.ParallelProcessing, "true");
                    // Example: 16 processors give 8 workers, 4 give 4, and the Max keeps at least
                    // 1.
                    var degreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, 8));
                    var parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = degreeOfParallelism,
                        CancellationToken = _cancellationTokenSource.Token
                    };

                    try
                    {
                        // Track local progress for smooth UI updates
                        var localCounter = 0;
                        
                        // Use async progress updates to avoid blocking the parallel loop
                        // Progress starts at 10% (after duplicate detection) and goes to 70%
                        using var progressCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token);
                        // Drives a reporter task that emits the 10–70% figure every 200 ms during
                        // the blocking parallel loop. It reads filesAnalyzedCount, which the
                        // detection pass has already advanced to the end of this batch.
                        var progressToken = progressCts.Token;
                        
                        // Start a fire-and-forget progress updater task
                        // Based on filesAnalyzedCount
                        var progressUpdateTask = Task.Run(async () =>
                        {
                            try
                            {
                                while (!progressToken.IsCancellationRequested)
                                {
                                    // Calculate progress based on files analyzed (0 to totalFiles)
                                    // Range: 10 (after detection) to 70 (before organization)
                                    var currentProgress = 10 + (int)((double)filesAnalyzedCount / totalFiles * 60);
                                    
                                    OnProgressChanged(new ProgressEventArgs 
                                    { 
                                        TotalFiles = 100,
                                        ProcessedFiles = currentProgress,
                                        ActualFilesProcessed = filesAnalyzedCount,
                                        ActualTotalFiles = totalFiles,
                                        CurrentFile = "Analyze: Processing in parallel...",
                                        CurrentBatch = 2,
                                        TotalBatches = 3
                                    });
                                    
                                    // Cancelling progressToken makes this delay throw. The empty
                                    // catch turns that into a normal end of the reporter loop.
                                    await Task.Delay(200, progressToken);
                                }
                            }
                            catch { }
                        }, progressToken);
                        
                        // Parallel.ForEach blocks this method until every item finishes. A
                        // cancelled token surfaces as OperationCanceledException, which the catch
                        // below turns into a cancelled completion.
                        Parallel.ForEach(photosToProcess, parallelOptions, file =>
                        {
                            parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                            // The body is synchronous, so pausing uses Thread.Sleep(50) on the
                            // worker and rechecks cancellation while paused. Items already past
                            // this point finish first.
                            while (_pauseRequested)
                            {
                                Thread.Sleep(50);
                                parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                            }
                            
                            try
                            {
                                // A null metadata date falls back to the earlier of creation and
                                // last-write time. The file is then listed under
                                // ProcessedWithFallbackDate instead of SuccessfullyProcessedFiles.
                                var dateTaken = _mediaProcessor.ExtractDateTaken(file);
                                if (dateTaken != null)
                                {
                                    successLocal.Add(file);
                                }
                                else
                                {
                                    var fileInfo = new FileInfo(file);
                                    dateTaken = fileInfo.CreationTime < fileInfo.LastWriteTime
                                        ? fileInfo.CreationTime
                                        : fileInfo.LastWriteTime;
                                    fallbackLocal.Add(file);
                                }

                                // Pool mode: the library root IS the flat target;
                                // date mode: the usual date tree.
                                var destinationFolder = isPoolLibrary
                                    ? targetDirectory
                                    : _mediaProcessor.BuildDestinationFolder(targetDirectory, dateTaken.Value);
                                // A missing entry counts as not a duplicate.
                                var isDuplicate = duplicateStatus.TryGetValue(file, out var dup) && dup;

                                batchProcessedPhotos.Add(new PhotoFileWithDestination
                                {
                                    SourcePath = file,
                                    DestinationFolder = destinationFolder,
                                    DateTaken = dateTaken,
                                    IsDuplicate = isDuplicate
                                });
                                // Interlocked because several workers increment the shared
                                // counters at once.
                                Interlocked.Increment(ref photosProcessed);
                                Interlocked.Increment(ref localCounter);
                            }
                            catch (Exception ex)
                            {
                                // A failure while dating or building the folder keeps the file out
                                // of processedPhotos, so the organizer never sees it. The error
                                // message is kept per file.
                                failedLocal.Add(new PhotoFileWithError
                                {
                                    FilePath = file,
                                    Error = ex.Message
                                });
                            }
                        });
                        
                        // Cancel progress updater when done
                        progressCts.Cancel();
                        // Waits for the reporter to stop before merging results, so no stale
                        // 10–70% event arrives after the organization phase begins. Any exception
                        // from it is ignored.
                        try { await progressUpdateTask; } catch { }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling during the parallel pass returns before the merge below, so
                        // results already collected for this batch never reach history.
                        history.EndTime = DateTime.Now;
                        history.TotalFilesProcessed = processedCount;
                        OnProcessingCompleted(new ProcessingCompletedEventArgs(history, true));
                        // No reports, history file or statistics are written on this cancelled
                        // path.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Fallback for parallel processing error
                        history.ErrorFiles.Add($"Parallel processing error: {ex.Message}");
                    }
                }
                else
                {
                    // Sequential processing - single-threaded mode for consistency/debugging
                    foreach (var file in photosToProcess)
                    {
                        // Sequential mode reports before each file. The percentage stays fixed
                        // within a batch because filesAnalyzedCount only moves in the detection
                        // pass.
                        try
                        {
                            // Granular progress updates
                            var currentProgressDetection = 10 + (int)((double)filesAnalyzedCount / totalFiles * 60);
                            OnProgressChanged(new ProgressEventArgs 
                            { 
                                TotalFiles = 100,
                                ProcessedFiles = currentProgressDetection,
                                ActualFilesProcessed = filesAnalyzedCount,
                                ActualTotalFiles = totalFiles,
                                CurrentFile = Path.GetFileName(file),
                                CurrentBatch = 2,
                                TotalBatches = 3
                            });
                            
                            await Task.Delay(1);
                            
                            // Same date rule as the parallel body: metadata first, otherwise the
                            // earlier of creation and last-write time.
                            var dateTaken = _mediaProcessor.ExtractDateTaken(file);
                            if (dateTaken != null)
                            {
                                successLocal.Add(file);
                            }
                            else
                            {
                                var fileInfo = new FileInfo(file);
                                dateTaken = fileInfo.CreationTime < fileInfo.LastWriteTime
                                    ? fileInfo.CreationTime
                                    : fileInfo.LastWriteTime;
                                fallbackLocal.Add(file);
                            }

                            var destinationFolder = isPoolLibrary
                                ? targetDirectory
                                : _mediaProcessor.BuildDestinationFolder(targetDirectory, dateTaken.Value);
                            var isDuplicate = duplicateStatus.TryGetValue(file, out var dup) && dup;

                            batchProcessedPhotos.Add(new PhotoFileWithDestination
                            {
                                SourcePath = file,
                                DestinationFolder = destinationFolder,
                                DateTaken = dateTaken,
                                IsDuplicate = isDuplicate
                            });
                            // A plain increment is enough here because only this loop touches the
                            // counter.
                            photosProcessed++;
                        }
                        catch (Exception ex)
                        {
                            failedLocal.Add(new PhotoFileWithError
                            {
                                FilePath = file,
                                Error = ex.Message
                            });
                        }
                        
                        // Cancel is checked after each file. Returning here also drops the current
                        // batch's unmerged results.
                        if (_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            history.EndTime = DateTime.Now;
                            history.TotalFilesProcessed = processedCount;
                            OnProcessingCompleted(new ProcessingCompletedEventArgs(history, true));
                            return;
                        }
                        // Pause waits in 100 ms steps on the async path instead of blocking a
                        // thread.
                        while (_pauseRequested && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            await Task.Delay(100);
                        }
                    }
                }

                // Transfer parallel results to shared state (lock-free)
                if (!successLocal.IsEmpty)
                {
                    // ConcurrentBag enumerates in no defined order, so within a batch the order in
                    // history and processedPhotos need not follow the listing order.
                    history.SuccessfullyProcessedFiles.AddRange(successLocal);
                }

                if (!fallbackLocal.IsEmpty)
                {
                    history.ProcessedWithFallbackDate.AddRange(fallbackLocal);
                }

                if (!failedLocal.IsEmpty)
                {
                    history.FailedFiles.AddRange(failedLocal);
                }

                if (!batchProcessedPhotos.IsEmpty)
                {
                    processedPhotos.AddRange(batchProcessedPhotos);
                }

                // Batch totals are added only after a batch completes. An early return therefore
                // reports completed batches only.
                processedCount += photosProcessed;
            }

            // Detection-phase counters; the duplicate counts are recomputed after organization
            history.TotalPhotosInRun = uniquePhotosInSource;
            // These hold the detection-phase figures. TotalPhotosInRun and TotalVideosInRun count
            // unique name-and-size keys, not every file, and the duplicate counts are recomputed
            // after organization.
            history.TotalVideosInRun = uniqueVideosInSource;
            history.DuplicateCount = duplicatesDetected;
            history.SourceDuplicateCount = sourceDuplicates;

            // Organization phase starts at 70%
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 70,
                ActualFilesProcessed = 0,
                ActualTotalFiles = processedPhotos.Count,
                CurrentFile = "Starting organization...",
                CurrentBatch = 3,
                TotalBatches = 3
            });

            // Organization covers only processedPhotos. Files that were skipped, unrecognised or
            // failed never reach it.
            await Task.Delay(10);

            // Index the detection-phase per-file info by file name (the key
            // the organizer reports back in its per-file callback) so the
            // move step can report what it's copying.
            var photosByFileName = new Dictionary<string, PhotoFileWithDestination>(StringComparer.OrdinalIgnoreCase);
            // Keyed by bare file name, because the organizer's callback reports names. With two
            // sources sharing a name, the later one in processedPhotos overwrites the earlier, and
            // the callback shows its details.
            foreach (var photo in processedPhotos)
            {
                photosByFileName[Path.GetFileName(photo.SourcePath)] = photo;
            }

            // Total bytes to copy this run (fileSizeByPath was populated during
            // the detection loop above) — feeds the ETA; 0 when no size is known.
            long totalBytesToCopy = 0;
            // Files with no recorded size, because FileInfo failed, contribute 0, so the byte
            // total can undercount.
            foreach (var p in processedPhotos)
            {
                if (fileSizeByPath.TryGetValue(p.SourcePath, out var bytes))
                {
                    totalBytesToCopy += bytes;
                }
            }

            // Running tally updated from inside the organizer's per-file callback below.
            long bytesCopiedSoFar = 0;

            // Organize the media files — flat Pool layout when the destination
            // library was registered as a pool, date-organized otherwise.
            var virtualTree = await (isPoolLibrary
                ? _directoryOrganizer.OrganizeMediaPoolAsync(
                    processedPhotos,
                    history,
                    _cancellationTokenSource.Token,
                    async (current, total, fileName) =>
                    {
                        // Map organize progress (0-100) to the 70-100 range
                        var currentProgress = 70 + (int)((double)current / total * 30);

                        // Surface the current file's destination folder, duplicate flag
                        // and running error/duplicate counters.
                        photosByFileName.TryGetValue(fileName, out var currentFile);
                        // Maps organizer progress onto 70–100%. Example: file 15 of 60 gives 70 +
                        // (int)(0.25 × 30) = 77. Each reported file name adds its recorded size to
                        // the running byte tally, and unknown names add nothing.
                        if (currentFile != null && fileSizeByPath.TryGetValue(currentFile.SourcePath, out var fileBytes))
                        {
                            bytesCopiedSoFar += fileBytes;
                        }

                        // The duplicate and error counters shown here read the live history, which
                        // the organizer may be changing during the move.
                        OnProgressChanged(new ProgressEventArgs
                        {
                            TotalFiles = 100,
                            ProcessedFiles = currentProgress,
                            ActualFilesProcessed = current,
                            ActualTotalFiles = total,
                            CurrentFile = fileName,
                            CurrentBatch = 3,
                            TotalBatches = 3,
                            CurrentFileSourcePath = currentFile?.SourcePath,
                            CurrentFileDestinationFolder = currentFile?.DestinationFolder,
                            CurrentFileDateTaken = currentFile?.DateTaken,
                            CurrentFileIsDuplicate = currentFile?.IsDuplicate ?? false,
                            ErrorCount = history.FailedFiles.Count + history.ErrorFiles.Count,
                            DuplicateCount = history.DuplicateCount,
                            TotalBytes = totalBytesToCopy,
                            BytesProcessed = bytesCopiedSoFar,
                        });

                        // Carries the linked token, so a cancellation raises
                        // OperationCanceledException inside the organizer's call rather than being
                        // polled.
                        await Task.Delay(1, _cancellationTokenSource.Token);

                        // Pausing here waits on cancellable delays. Only Resume or a cancellation
                        // exception ends the wait.
                        while (_pauseRequested)
                        {
                            await Task.Delay(100, _cancellationTokenSource.Token);
                        }
                    },
                    duplicateHandling,
                    verificationLevel)
                : _directoryOrganizer.OrganizeMediaAsync(
                    processedPhotos,
                    history,
                    _cancellationTokenSource.Token,
                    async (current, total, fileName) =>
                    {
                        // Map organize progress (0-100) to the 70-100 range
                        var currentProgress = 70 + (int)((double)current / total * 30);

                        // Same lookup and byte tally as the pool branch. Only the organizer method
                        // differs, and it builds date-tree destinations.
                        photosByFileName.TryGetValue(fileName, out var currentFile);
                        if (currentFile != null && fileSizeByPath.TryGetValue(currentFile.SourcePath, out var fileBytes))
                        {
                            bytesCopiedSoFar += fileBytes;
                        }

                        OnProgressChanged(new ProgressEventArgs
                        {
                            TotalFiles = 100,
                            ProcessedFiles = currentProgress,
                            ActualFilesProcessed = current,
                            ActualTotalFiles = total,
                            CurrentFile = fileName,
                            CurrentBatch = 3,
                            TotalBatches = 3,
                            CurrentFileSourcePath = currentFile?.SourcePath,
                            CurrentFileDestinationFolder = currentFile?.DestinationFolder,
                            CurrentFileDateTaken = currentFile?.DateTaken,
                            CurrentFileIsDuplicate = currentFile?.IsDuplicate ?? false,
                            ErrorCount = history.FailedFiles.Count + history.ErrorFiles.Count,
                            DuplicateCount = history.DuplicateCount,
                            TotalBytes = totalBytesToCopy,
                            BytesProcessed = bytesCopiedSoFar,
                        });

                        // Same cancellable delay as the pool branch, so cancelling raises
                        // OperationCanceledException inside the organizer's call.
                        await Task.Delay(1, _cancellationTokenSource.Token);

                        while (_pauseRequested)
                        {
                            await Task.Delay(100, _cancellationTokenSource.Token);
                        }
                    },
                    duplicateHandling,
                    verificationLevel));

            // Record the files the organizer actually handled (history.ProcessedFiles)
            // on the history so reports built from it include them, in the order
            // of processedPhotos.
            var handledPaths = new HashSet<string>(history.ProcessedFiles, StringComparer.OrdinalIgnoreCase);
            // Keeps only the resolved files whose source path the organizer recorded as processed,
            // preserving processedPhotos order. The set is case-insensitive, matching the file
            // comparers used earlier.
            history.OrganizedFiles.AddRange(processedPhotos.Where(p => handledPaths.Contains(p.SourcePath)));

            // Files skipped earlier (already present in the target library) never
            // reach the move step above, so record them as organized + duplicate
            // here. Reporting only — no copy/move is done for them.
            foreach (var skipped in skippedTargetDupes)
            {
                // These entries carry no destination folder or date, so anything built from
                // OrganizedFiles sees them as duplicates without a location.
                history.OrganizedFiles.Add(new PhotoFileWithDestination
                {
                    SourcePath = skipped,
                    IsDuplicate = true
                });
            }

            // Tests the caller's own token. When it is set, the run ends as cancelled before any
            // report, history file or statistic is written, though files may already have been
            // copied.
            if (token.IsCancellationRequested)
            {
                history.EndTime = DateTime.Now;
                history.TotalFilesProcessed = processedCount;
                OnProcessingCompleted(new ProcessingCompletedEventArgs(history, true));
                return;
            }
            
            // Finalizing - new step
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 94,
                ActualFilesProcessed = processedPhotos.Count,
                ActualTotalFiles = processedPhotos.Count,
                CurrentFile = "Finalizing...",
                CurrentBatch = 3,
                TotalBatches = 3,
                TotalBytes = totalBytesToCopy,
                BytesProcessed = bytesCopiedSoFar,
            });

            // From here on the delays carry the linked token. A cancellation now surfaces as an
            // exception, which the catch below ends as a cancelled completion.
            await Task.Delay(10, _cancellationTokenSource.Token);
            
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 95,
                ActualFilesProcessed = processedPhotos.Count,
                ActualTotalFiles = processedPhotos.Count,
                CurrentFile = "Génération des rapports...",
                CurrentBatch = 3,
                TotalBatches = 3,
                TotalBytes = totalBytesToCopy,
                BytesProcessed = bytesCopiedSoFar,
            });

            // Both stay empty unless reports were requested. In that case they are neither
            // generated nor saved.
            var structureMarkdown = string.Empty;
            var mappingMarkdown = string.Empty;

            // Generate markdown documentation only when requested
            if (generateReports)
            {
                // The structure report describes the organizer's virtual tree relative to the
                // target. The mapping report relates the same tree back to the source folder.
                structureMarkdown = _markdownGenerator.GenerateMarkdown(virtualTree, targetDirectory);
                // Source-based mapping
                mappingMarkdown = _markdownGenerator.GenerateSourceMapping(virtualTree, sourceDirectory);
            }
            
            await Task.Delay(5, _cancellationTokenSource.Token);
            
            // Create history folder within target directory (named yyyyMMdd_HHmmss)
            var historyFolderName = $"{history.StartTime:yyyyMMdd_HHmmss}";
            // The folder is named after the run's start time to the second.
            // Directory.CreateDirectory also succeeds when the folder already exists.
            var localHistoryPath = _historyService.GetLocalHistoryPath(targetDirectory, historyFolderName);
            Directory.CreateDirectory(localHistoryPath);
            
            await Task.Delay(1, _cancellationTokenSource.Token);
            
            // Define paths (local only)
            const string structureFileName = "structure.md";
            const string mappingFileName = "mapping.md";
            const string summaryFileName = "summary.md";
            const string csvMappingFileName = "mapping.csv";
            
            var localStructurePath = Path.Combine(localHistoryPath, structureFileName);
            var localMappingPath = Path.Combine(localHistoryPath, mappingFileName);
            var localSummaryPath = Path.Combine(localHistoryPath, summaryFileName);
            var csvMappingPath = Path.Combine(localHistoryPath, csvMappingFileName);
            
            // Finalize history
            history.EndTime = DateTime.Now;
            // Counts files that got a date and destination, not files actually copied or skipped.
            history.TotalFilesProcessed = processedCount;

            // Count how many organized files are flagged as duplicates
            var movedToDuplicates = history.OrganizedFiles.Count(f => f.IsDuplicate);
            
            // Ensure sourceDuplicates doesn't exceed total duplicates found
            var correctedSourceDuplicates = Math.Min(sourceDuplicates, movedToDuplicates);
            
            // Set DuplicateCount to be the difference between total duplicates found
            // and the duplicates that were in the source directory
            history.SourceDuplicateCount = correctedSourceDuplicates;
            // Example: 7 organized entries flagged as duplicates and 3 source repeats give
            // SourceDuplicateCount 3 and DuplicateCount 4. With 9 source repeats, the Min caps
            // SourceDuplicateCount at 7, and DuplicateCount becomes 0 instead of negative.
            history.DuplicateCount = movedToDuplicates - correctedSourceDuplicates;
            
            // Ensure TotalPhotosInRun is set to uniquePhotosInSource after counting movedToDuplicates
            history.TotalPhotosInRun = uniquePhotosInSource;
            // Ensure TotalVideosInRun is set to uniqueVideosInSource
            history.TotalVideosInRun = uniqueVideosInSource;
            
                // Summary markdown, generated after the run's counters are finalized
                var dashboard = _markdownGenerator.GenerateSummary(
                    virtualTree,
                    history.ProcessedFiles.ToList(),
                    history.ErrorFiles.ToList(),
                    history.StartTime,
                    history.EndTime,
                    sourceDirectory,
                    targetDirectory);

                // Save markdown files to local history folder
                if (generateReports)
                {
                    // Structure and mapping are written only when requested. Their paths are
                    // stored on the history so that the saved record points at them.
                    _markdownGenerator.SaveToFile(structureMarkdown, localStructurePath);
                    _markdownGenerator.SaveToFile(mappingMarkdown, localMappingPath);
                    // Register the paths on the history before it is saved below.
                    history.StructureMarkdownPath = localStructurePath;
                    history.MappingMarkdownPath = localMappingPath;
                }
                // The summary is written on every completed run, whether or not reports were
                // requested.
                _markdownGenerator.SaveToFile(dashboard, localSummaryPath);

            // Update progress before generating CSV
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 95,
                ActualFilesProcessed = processedPhotos.Count,
                ActualTotalFiles = processedPhotos.Count,
                CurrentFile = "Génération du fichier CSV...",
                CurrentBatch = 3,
                TotalBatches = 3
            });
            
            // Generate CSV mapping file (local)
            try
            {
                // Built from processedPhotos, so target duplicates skipped earlier are absent. A
                // failure becomes an error entry and does not stop the run, but cancellation
                // during it also lands here as an error entry.
                await _markdownGenerator.GenerateCsvMappingFromPhotosAsync(processedPhotos, csvMappingPath, sourceDirectory, _cancellationTokenSource.Token);
            }
            catch (Exception csvEx)
            {
                history.ErrorFiles.Add($"CSV generation error: {csvEx.Message}");
            }
            
            await Task.Delay(5, _cancellationTokenSource.Token);
            
            // Extract the years covered by this run: from the processed files'
            // dates in pool mode, from the numeric top-level folders of the
            // target directory otherwise.
            List<int> extractedYears = new List<int>();
            // Year extraction failures leave the list empty rather than stopping the run.
            try
            {
                if (isPoolLibrary)
                {
                    // Pool libraries have no year folders, so the years come from this run's
                    // resolved dates, distinct and ascending.
                    extractedYears = processedPhotos
                        .Where(p => p.DateTaken.HasValue)
                        .Select(p => p.DateTaken!.Value.Year)
                        .Distinct()
                        .OrderBy(y => y)
                        .ToList();
                }
                else if (Directory.Exists(targetDirectory))
                {
                    // Date libraries take every numeric top-level folder of the target, including
                    // years from earlier runs. Example: folders 2019, Misc and 2021 yield [2019,
                    // 2021].
                    var yearDirs = Directory.GetDirectories(targetDirectory);
                    var years = yearDirs
                        .Select(d => Path.GetFileName(d))
                        .Where(name => int.TryParse(name, out _))
                        .Select(name => int.Parse(name))
                        .OrderBy(y => y)
                        .ToList();
                    extractedYears = years;
                }
            }
            catch (Exception)
            {
                // Keep default empty list if extraction fails
            }
            
            // The same list goes into the saved history and, below, into the directory statistics.
            history.Years = extractedYears;
            history.SummaryMarkdownPath = localSummaryPath;
            
            // Update progress before saving history
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 97,
                ActualFilesProcessed = processedPhotos.Count,
                ActualTotalFiles = processedPhotos.Count,
                CurrentFile = "Sauvegarde de l'historique et des statistiques...",
                CurrentBatch = 3,
                TotalBatches = 3
            });

            // Save history
            _historyService.SaveHistory(history);
            // Order from here: history saved, then directory statistics, then aggregate
            // statistics, then library statistics and registries. An exception in any step skips
            // the remaining ones and ends in the general catch.
            await Task.Delay(1, _cancellationTokenSource.Token);
            
            // Update directory statistics file
            _directoryStatisticsService.UpdateDirectoryStatistics(targetDirectory, history, extractedYears);
            await Task.Delay(5, _cancellationTokenSource.Token);

            // Record aggregated stats
            _statisticsService.RecordRun(history);
            await Task.Delay(5, _cancellationTokenSource.Token);

            // Per-library stats + registry
            var library = _libraryService.AddOrGet(targetDirectory, out _, LibraryLayout.ByDate);
            _libraryStatisticsService.RecordRun(library, history);

            // Per-library content registry: every non-duplicate processed file
            // with a date, at the path it landed at.
            //
            // Pool mode: processedPhotos still carries the original subdirectory
            // structure in SourcePath; the content registry needs the flat file
            // name the file actually landed under in the library root.
            Dictionary<string, string>? flatNameBySource = null;
            // The organizer's virtual tree gives the name each source landed under in the pool
            // root. For a source path listed more than once, the first entry wins.
            if (isPoolLibrary)
            {
                flatNameBySource = virtualTree.MediaFiles
                    .GroupBy(m => m.SourcePath, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().FileName, StringComparer.OrdinalIgnoreCase);
            }
            try
            {
                // Registers only resolved files that are not duplicates and have a date, at their
                // computed final path. Files skipped as target duplicates are not in
                // processedPhotos, so they never appear here.
                var contentEntries = processedPhotos
                    .Where(p => !p.IsDuplicate && p.DateTaken.HasValue)
                    .Select(p =>
                    {
                        // In date mode, and for sources missing from the pool map, the landed name
                        // is assumed to be the source file name.
                        var flatName = flatNameBySource != null && flatNameBySource.TryGetValue(p.SourcePath, out var fn)
                            ? fn
                            : Path.GetFileName(p.SourcePath);
                        var finalPath = Path.Combine(p.DestinationFolder, flatName);
                        long byteSize = 0;
                        // Size is read from the landed path. If the file is not there or cannot be
                        // read, the entry keeps 0.
                        try { byteSize = new FileInfo(finalPath).Length; } catch { }
                        // ToUniversalTime treats an unspecified-kind date as local time before
                        // converting. Whether a file is a video is judged from its final path.
                        return new LibraryContentEntry
                        {
                            FilePath = finalPath,
                            FileName = Path.GetFileName(finalPath),
                            TakenDateUtc = p.DateTaken!.Value.ToUniversalTime(),
                            ThumbPath = InternalFolderHelper.GetThumbnailPath(finalPath),
                            FileSizeBytes = byteSize,
                            IsVideo = _mediaProcessor.IsVideo(finalPath)
                        };
                    })
                    .ToList();
                // Only the entries the content service reports back as inserted are forwarded to
                // recent sync.
                var inserted = _libraryContentService.AddEntries(targetDirectory, contentEntries);

                // Feed the entries the content registry returned into the
                // cross-device recent-sync registry, with source "organize".
                if (_recentSyncService != null)
                {
                    // Each entry is tagged with the registry id of the target library and the
                    // organize source. The receipt time is taken as each entry is projected.
                    _recentSyncService.AddEntries(inserted.Select(e => new SyncedPhotoEntry
                    {
                        FilePath = e.FilePath,
                        FileName = e.FileName,
                        ThumbPath = e.ThumbPath,
                        ReceivedAtUtc = DateTime.UtcNow,
                        DeviceId = string.Empty,
                        FileSizeBytes = e.FileSizeBytes,
                        LibraryId = library.Id,
                        Source = "organize",
                    }));
                }
            }
            catch (Exception)
            {
                // Content registry and recent-sync feeds never break a
                // successful organize run.
            }

            // Final progress update
            OnProgressChanged(new ProgressEventArgs 
            { 
                TotalFiles = 100,
                ProcessedFiles = 100,
                ActualFilesProcessed = processedPhotos.Count,
                ActualTotalFiles = processedPhotos.Count,
                CurrentFile = "Complete",
                CurrentBatch = 3,
                TotalBatches = 3
            });
            
            // Completion event
            OnProcessingCompleted(new ProcessingCompletedEventArgs(history, false));
            // A successful run raises completion exactly once, after every write above.
            return;
        }
        catch (OperationCanceledException) when (_cancellationTokenSource!.IsCancellationRequested)
        {
            // The run's own cancellation (Stop during the copy phase, where the organizer's
            // Task.WhenAll rethrows it) ends the run as cancelled, as in the scan phase.
            history.EndTime = DateTime.Now;
            OnProcessingCompleted(new ProcessingCompletedEventArgs(history, true));
        }
        catch (Exception ex)
        {
            // Catch-all for unexpected errors
            history.EndTime = DateTime.Now;
            // An unexpected failure still raises completion, not marked cancelled and carrying the
            // error entry, and then rethrows, so the caller sees both the event and the exception.
            history.ErrorFiles.Add($"General error: {ex.Message}");
            OnProcessingCompleted(new ProcessingCompletedEventArgs(history, false));
            throw;
        }
        finally
        {
            _isRunning = false;
            // Disposed and cleared on every exit path, so a later Cancel() call cannot reach a
            // disposed source.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
    
    #endregion

    #region Private methods
    
    /// <summary>
    /// Standard photo extensions.
    /// </summary>
    private static readonly HashSet<string> StandardPhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".tif", ".heic", ".heif", ".webp"
    };

    /// <summary>
    /// The RAW/pro-still photo formats — the only extensions the
    /// <see cref="ProductFeature.ProMediaFormats"/> gate considers Pro-only.
    /// </summary>
    private static readonly HashSet<string> ProPhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".raw", ".cr2", ".nef", ".arw", ".dng", ".orf", ".rw2", ".pef"
    };

    /// <summary>
    /// All photo extensions (standard + pro formats).
    /// </summary>
    private static readonly HashSet<string> PhotoExtensions = new(StandardPhotoExtensions.Concat(ProPhotoExtensions), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Video extensions recognised as importable video files.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".qt", ".avi", ".mkv", ".3gp", ".m4v",
        ".wmv", ".flv", ".webm", ".mpeg", ".mpg", ".mts", ".m2ts", ".ts"
    };

    /// <summary>
    /// All extensions recognised for import (photos + videos).
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(PhotoExtensions.Concat(VideoExtensions), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key used to deduplicate photos based on file name and size.
    /// </summary>
    private readonly struct PhotoKey
    {
        /// <summary>
        /// A default key has a null Name. The comparer hashes that as an empty name, so such keys
        /// do not throw.
        /// </summary>
        public readonly string Name;
        public readonly long Length;

        public PhotoKey(string name, long length)
        {
            Name = name;
            Length = length;
        }
    }

    /// <summary>
    /// Compares photo keys by name and size.
    /// </summary>
    private sealed class PhotoKeyComparer : IEqualityComparer<PhotoKey>
    {
        public bool Equals(PhotoKey x, PhotoKey y)
        {
            // Example: "IMG_0001.JPG" and "img_0001.jpg", both 1,024 bytes, are equal. The same
            // names at 1,024 and 1,025 bytes are not.
            return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase)
                && x.Length == y.Length;
        }

        public int GetHashCode(PhotoKey obj)
        {
            // Hashes the name with the same case-insensitive comparer used for equality, so equal
            // keys always hash alike.
            return HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name ?? string.Empty),
                obj.Length);
        }
    }

    /// <summary>
    /// True when the file is a Pro-only raw/pro-still format (see
    /// <see cref="ProPhotoExtensions"/>) — the single probe the media-format
    /// gate runs over a run's files.
    /// </summary>
    private static bool IsProPhotoFile(string filePath) => ProPhotoExtensions.Contains(Path.GetExtension(filePath));

    /// <summary>
    /// Checks if a file should be processed based on the selected media filter.
    /// </summary>
    /// <param name="filePath">Path to the candidate file.</param>
    /// <param name="filter">Selected media filter.</param>
    /// <returns><c>true</c> when the file matches the filter.</returns>
    private static bool MatchesFilter(string filePath, ImportMediaFilter filter)
    {
        // Path.GetExtension includes the dot, and a file with no extension matches nothing.
        // Example: "shot.CR2" passes the Photo filter and fails the Video one, and any other
        // filter value accepts photos and videos alike.
        var extension = Path.GetExtension(filePath);
        return filter switch
        {
            ImportMediaFilter.Photo => PhotoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase),
            ImportMediaFilter.Video => VideoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase),
            _ => SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)
        };
    }
    
    /// <summary>
    /// Requests cancellation of the current processing operation.
    /// </summary>
    public void Cancel()
    {
        // Cancels the linked source, which ends the run at its next poll or cancellable delay. It
        // does nothing when no run is active.
        _cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Delivers a progress event on the sync context captured at run start
    /// (posted, not blocking); invokes the handlers directly when no context
    /// was captured. If posting fails, the event is dropped.
    /// </summary>
    protected virtual void OnProgressChanged(ProgressEventArgs e)
    {
        // The handler list is copied first, so subscribers removed after this point still receive
        // the event.
        var handler = ProgressChanged;
        if (handler is null) return;
        var ctx = _uiContext;
        if (ctx is not null)
        {
            // Post returns at once, and the handlers run later on the captured context. Callers on
            // worker threads never wait for the UI, and a failing post loses that single event.
            try { ctx.Post(_ => handler(this, e), null); }
            catch { }
        }
        else
        {
            // Without a captured context, handlers run synchronously on the raising thread, which
            // may be a thread-pool thread during the parallel pass.
            handler(this, e);
        }
    }

    /// <summary>
    /// Delivers the completion event on the sync context captured at run start
    /// and blocks until it has run there (<c>Send</c>, not <c>Post</c>, unlike
    /// <see cref="OnProgressChanged"/>). Invokes the handlers directly when no
    /// context was captured. If <c>Send</c> fails, the handlers are invoked
    /// directly and any exception from that fallback is swallowed.
    /// </summary>
    protected virtual void OnProcessingCompleted(ProcessingCompletedEventArgs e)
    {
        // Raised from inside RunAsync before its finally block, so IsRunning is still true while
        // completion handlers run. A handler that starts a new run hits the running guard.
        var handler = ProcessingCompleted;
        if (handler is null) return;
        var ctx = _uiContext;
        if (ctx is not null)
        {
            // Send blocks until the handlers have run on the captured context, so the history they
            // receive is not changed by the method while they read it.
            try { ctx.Send(_ => handler(this, e), null); }
            catch (Exception)
            {
                // If Send fails, the handlers run directly on this thread, and any exception they
                // throw is discarded.
                try { handler(this, e); } catch { }
            }
        }
        else
        {
            handler(this, e);
        }
    }
    #endregion
}
