/*
 * Records each sorting run as a pair of files, a full history and a lighter statistics record,
 * written both under the run's destination folder and under the application data "runs" folder,
 * with report copies beside them. Saving goes through SaveHistoryToLocation once per location.
 * Reading always goes through TryReadRunHistory or TryReadRunStatistics, which prefer the current
 * file names and, when only an older format is present, rewrite it in the current format and
 * delete the old file. Listing keeps a small cache of the newest runs that every save or delete
 * clears. The HistoryUpdated and AllHistoriesLoaded events tell listeners when that cache or a
 * full background load changes.
 */
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services
{
    /// <summary>
    /// Serves run records to callers; all listing, counting and lookup scans only the application
    /// data side, while the destination-side copies are written and deleted but never read here.
    /// </summary>
    public class HistoryService : IHistoryService
    {
        /// <summary>
        /// Name of the hidden folder created inside each destination; SaveHistoryToLocation
        /// recognises local saves by this parent folder name.
        /// </summary>
        private const string LOCAL_HISTORY_FOLDER = ".pixfolia";
        private const string RUNS_FOLDER = "runs";
        /// <summary>
        /// The history file is always written and read with the number 6 and the statistics file
        /// with 7 throughout this class; keep each pair matched when changing either call.
        /// </summary>
        private const string RUN_HISTORY_FILE = "run.pxf";
        private const string RUN_STATISTICS_FILE = "run.statistics.pxf";
        /// <summary>
        /// Legacy names below are still probed on read, so existing run folders keep loading;
        /// removing one drops support for runs stored only in that format.
        /// </summary>
        private const string LEGACY_RUN_HISTORY_PCDATA = "run.pcdata";
        private const string LEGACY_RUN_STATISTICS_PCDATA = "run.statistics.pcdata";
        private const string LEGACY_RUN_HISTORY_FILE = "run.json";
        private const string LEGACY_RUN_STATISTICS_FILE = "run.statistics.json";
        private const string LEGACY_RUN_SNAPSTATS_FILE = "run.statistics.snapstats";
        private readonly IStatisticsService _statisticsService;
        private readonly IDirectoryStatisticsService _directoryStatisticsService;
        private readonly IApplicationDataPathProvider _pathProvider;
        private readonly IRootPcdtFileService _rootPcdtFileService;
        private readonly ILocalHistoryMigrationService _localHistoryMigrationService;
        /// <summary>
        /// Null means the cache must be rebuilt on next access; otherwise it holds either the few
        /// newest runs from the lazy load or every run after a forced full load, sorted newest
        /// first.
        /// </summary>
        private List<ProcessingHistory>? _cachedHistories;
        private List<string>? _allHistoryPaths;
        private const int INITIAL_LOAD_COUNT = 3; // Charger seulement les 3 plus récents

        public event EventHandler? HistoryUpdated;
        public event EventHandler? AllHistoriesLoaded;

        /// <summary>
        /// Both short constructors fall back to ApplicationDataPathProvider, so data goes to the
        /// default application data location.
        /// </summary>
        public HistoryService(IStatisticsService statisticsService, IDirectoryStatisticsService directoryStatisticsService)
            : this(statisticsService, directoryStatisticsService, new ApplicationDataPathProvider(), null, null)
        {
        }

        public HistoryService(
            IStatisticsService statisticsService,
            IDirectoryStatisticsService directoryStatisticsService,
            IRootPcdtFileService rootPcdtFileService)
            : this(statisticsService, directoryStatisticsService, new ApplicationDataPathProvider(), rootPcdtFileService, null)
        {
        }

        private DateTime _lastCacheUpdate = DateTime.MinValue;

        public HistoryService(
            IStatisticsService statisticsService,
            IDirectoryStatisticsService directoryStatisticsService,
            IApplicationDataPathProvider pathProvider,
            IRootPcdtFileService? rootPcdtFileService = null,
            ILocalHistoryMigrationService? localHistoryMigrationService = null)
        {
            _statisticsService = statisticsService;
            _directoryStatisticsService = directoryStatisticsService;
            _pathProvider = pathProvider;
            // Missing services are replaced by default instances, so these fields are never null
            // after construction.
            _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
            _localHistoryMigrationService = localHistoryMigrationService ?? new LocalHistoryMigrationService(new FileSystemService(), null, null);
        }

        /// <summary>
        /// Every call also runs the local history migration on the destination folder, so even
        /// computing a path (for example in DeleteHistory) can move files on disk.
        /// </summary>
        public string GetLocalHistoryPath(string baseOutputDirectory, string timestamp)
        {
            _localHistoryMigrationService.Migrate(baseOutputDirectory);
            return Path.Combine(baseOutputDirectory, LOCAL_HISTORY_FOLDER, timestamp);
        }

        /// <summary>
        /// Resolves to the application data folder's runs/{timestamp} subfolder through the path
        /// provider.
        /// </summary>
        public string GetAppDataHistoryPath(string timestamp)
        {
            return _pathProvider.GetApplicationDataSubPath(Path.Combine(RUNS_FOLDER, timestamp));
        }

        public void SaveHistory(ProcessingHistory history)
        {
            // Run folders are keyed to the second, so two runs that start in the same second share
            // one folder and the later save overwrites the earlier one.
            var timestamp = $"{history.StartTime:yyyyMMdd_HHmmss}";

            // Historique au dossier destination: {dest}/.pixfolia/{date-temps}/run.pxf
            var localPath = GetLocalHistoryPath(history.DestinationDirectory, timestamp);
            // SaveHistoryToLocation catches and logs its own errors, so a failure at the
            // destination still lets the application data copy be written, and vice versa.
            SaveHistoryToLocation(history, localPath);

            // Historique global dans l'App Data: AppData/runs/{date-temps}/run.pxf
            var appDataPath = GetAppDataHistoryPath(timestamp);
            SaveHistoryToLocation(history, appDataPath);

            // Clearing the cache before raising the event ensures listeners that re-query see the
            // new run.
            _cachedHistories = null;
            HistoryUpdated?.Invoke(this, EventArgs.Empty);
        }

        public List<ProcessingHistory> GetAllHistories()
        {
            RefreshCacheIfNeeded();
            // Returns a copy of the cached list so callers cannot reorder or change it; after only
            // the lazy load this holds at most INITIAL_LOAD_COUNT runs.
            return _cachedHistories?.ToList() ?? new List<ProcessingHistory>();
        }

        /// <summary>
        /// Pages through runs newest first, reading every run from disk whenever the page would
        /// reach past what is cached.
        /// </summary>
        public List<ProcessingHistory> GetHistories(int offset = 0, int limit = int.MaxValue)
        {
            RefreshCacheIfNeeded();

            // Si on nous demande plus d'éléments que ce qui est chargé
            if (_cachedHistories != null && ((long)offset + limit) > _cachedHistories.Count)
            {
                // Forcer le chargement complet pour cette opération
                var allHistories = LoadAllHistoriesSync();
                // After this the cache holds every run until the next save or delete clears it, so
                // later paging calls are answered from memory.
                _cachedHistories = allHistories;
            }

            if (_cachedHistories == null || _cachedHistories.Count == 0)
                return new List<ProcessingHistory>();

            return _cachedHistories.Skip(offset).Take(limit).ToList();
        }

        /// <summary>
        /// Reads every run folder synchronously and sorts by StartTime, newest first; folders with
        /// no readable history are skipped.
        /// </summary>
        private List<ProcessingHistory> LoadAllHistoriesSync()
        {
            var histories = new List<ProcessingHistory>();

            foreach (var dir in GetAppDataRunDirectories())
            {
                var history = TryReadRunHistory(dir);
                if (history != null)
                    histories.Add(history);
            }

            return histories.OrderByDescending(h => h.StartTime).ToList();
        }

        /// <summary>
        /// Counts folders holding any of the three history file names without parsing them, so an
        /// unreadable file still counts; any exception, including one raised while enumerating
        /// folders, yields 0.
        /// </summary>
        public int GetHistoryCount()
        {
            try
            {
                // GetAppDataRunDirectories already returns nothing when this folder is missing;
                // this check just skips the work early.
                if (!Directory.Exists(_pathProvider.ApplicationDataDirectory))
                    return 0;

                var count = 0;
                foreach (var directory in GetAppDataRunDirectories())
                {
                    if (File.Exists(Path.Combine(directory, RUN_HISTORY_FILE))
                        || File.Exists(Path.Combine(directory, LEGACY_RUN_HISTORY_PCDATA))
                        || File.Exists(Path.Combine(directory, LEGACY_RUN_HISTORY_FILE)))
                    {
                        count++;
                    }
                }

                return count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Rebuilds only when the cache was cleared; once loaded it is reused until SaveHistory or
        /// DeleteHistory sets it to null.
        /// </summary>
        private void RefreshCacheIfNeeded()
        {
            if (_cachedHistories == null)
            {
                LoadHistoriesFromDisk();
            }
        }

        /// <summary>
        /// Loads just the newest few runs so the first listing stays fast; GetHistories widens this
        /// to a full load on demand.
        /// </summary>
        private void LoadHistoriesFromDisk()
        {
            var histories = new List<ProcessingHistory>();
            // Folder names in the yyyyMMdd_HHmmss form sort as text in time order, so descending
            // order visits the newest runs first and the loop can stop early.
            var sortedDirs = GetAppDataRunDirectories()
                .OrderByDescending(d => d)
                .ToList();

            var loadedCount = 0;
            foreach (var runDir in sortedDirs)
            {
                // Only successful reads raise loadedCount, so folders with unreadable or missing
                // history do not use up one of the slots.
                if (loadedCount >= INITIAL_LOAD_COUNT)
                    break;

                var historyFile = TryReadRunHistory(runDir);
                if (historyFile != null)
                {
                    histories.Add(historyFile);
                    loadedCount++;
                }
            }

            // Re-sorts by the recorded StartTime, because legacy folders outside the runs folder
            // may carry names that do not follow the timestamp order.
            _cachedHistories = histories.OrderByDescending(h => h.StartTime).ToList();
            // Only written, never read by the code shown.
            _lastCacheUpdate = DateTime.Now;
        }

        /// <summary>
        /// Reads runs on a thread-pool thread and hands each one to the callback as soon as it is
        /// read, so the callback runs off the caller's thread and must marshal any UI work itself.
        /// </summary>
        public async Task LoadAllHistoriesAsync(Action<ProcessingHistory> onHistoryLoaded)
        {
            await Task.Run(() =>
            {
                // Runs come in folder enumeration order, not by time, and the cache is left
                // untouched.
                foreach (var runDir in GetAppDataRunDirectories())
                {
                    var history = TryReadRunHistory(runDir);
                    if (history != null)
                        onHistoryLoaded?.Invoke(history);
                }
            });

            // Raised after the background loop completes, and not raised if a read throws inside
            // it.
            AllHistoriesLoaded?.Invoke(this, EventArgs.Empty);
        }

        public async Task<List<ProcessingHistory>> LoadAllHistoriesAsync()
        {
            var histories = new List<ProcessingHistory>();
            // The callback runs sequentially on the single background thread, so adding to a plain
            // list here needs no locking.
            await LoadAllHistoriesAsync(history => histories.Add(history));
            return histories.OrderByDescending(h => h.StartTime).ToList();
        }

        /// <summary>
        /// Builds lightweight summaries from the statistics files, falling back to parsing the
        /// legacy JSON history by hand; run folders with neither are skipped silently.
        /// </summary>
        public async Task EnumerateHistoriesMetadataAsync(Action<ProcessingHistoryMetadata> onMetadataLoaded)
        {
            await Task.Run(() =>
            {
                foreach (var runDir in GetAppDataRunDirectories())
                {
                    try
                    {
                        // Reading statistics may also convert legacy statistics files to the
                        // current format, so this enumeration writes to disk as a side effect.
                        var stats = TryReadRunStatistics(runDir);
                        if (stats != null)
                        {
                            var metadata = new ProcessingHistoryMetadata
                            {
                                StartTime = stats.StartTime,
                                EndTime = stats.EndTime,
                                SourceDirectory = stats.SourceDirectory,
                                DestinationDirectory = stats.DestinationDirectory,
                                PhotoCount = stats.PhotoCount,
                                VideoCount = stats.TotalVideosInRun,
                                TotalPhotosInRun = stats.TotalPhotosInRun,
                                TotalVideosInRun = stats.TotalVideosInRun,
                                DuplicateCount = stats.DuplicateCount,
                                Years = stats.Years ?? new List<int>(),
                                IsMobileSource = stats.IsMobileSource,
                                MobileDeviceName = stats.MobileDeviceName ?? string.Empty
                            };
                            onMetadataLoaded?.Invoke(metadata);
                            // A run with usable statistics never reaches the JSON parse below,
                            // even when a legacy history file exists beside it.
                            continue;
                        }

                        var historyPath = Path.Combine(runDir, LEGACY_RUN_HISTORY_FILE);
                        if (File.Exists(historyPath))
                        {
                            var json = File.ReadAllText(historyPath);
                            using var document = System.Text.Json.JsonDocument.Parse(json);
                            var root = document.RootElement;

                            // Missing properties fall back to defaults: dates to the current time,
                            // text to empty, counts to 0; TotalPhotosInRun falls back to
                            // PhotoCount and TotalVideosInRun to VideoCount when the newer names
                            // are absent.
                            var metadata = new ProcessingHistoryMetadata
                            {
                                StartTime = root.TryGetProperty("StartTime", out var startTimeElement) ? DateTime.Parse(startTimeElement.GetString() ?? DateTime.Now.ToString()) : DateTime.Now,
                                EndTime = root.TryGetProperty("EndTime", out var endTimeElement) ? DateTime.Parse(endTimeElement.GetString() ?? DateTime.Now.ToString()) : DateTime.Now,
                                SourceDirectory = root.TryGetProperty("SourceDirectory", out var sourceElement) ? sourceElement.GetString() ?? string.Empty : string.Empty,
                                DestinationDirectory = root.TryGetProperty("DestinationDirectory", out var destElement) ? destElement.GetString() ?? string.Empty : string.Empty,
                                PhotoCount = root.TryGetProperty("PhotoCount", out var photoCountElement) ? photoCountElement.GetInt32() : 0,
                                VideoCount = root.TryGetProperty("TotalVideosInRun", out var videoCountElement) ? videoCountElement.GetInt32() : (root.TryGetProperty("VideoCount", out var legacyVideoCountElement) ? legacyVideoCountElement.GetInt32() : 0),
                                TotalPhotosInRun = root.TryGetProperty("TotalPhotosInRun", out var totalPhotosElement) ? totalPhotosElement.GetInt32() : (root.TryGetProperty("PhotoCount", out var photoFallback) ? photoFallback.GetInt32() : 0),
                                TotalVideosInRun = root.TryGetProperty("TotalVideosInRun", out var totalVideosElement) ? totalVideosElement.GetInt32() : (root.TryGetProperty("VideoCount", out var videoFallback) ? videoFallback.GetInt32() : 0),
                                DuplicateCount = root.TryGetProperty("DuplicateCount", out var duplicateCountElement) ? duplicateCountElement.GetInt32() : 0,
                                Years = ExtractYearsFromJson(root),
                            };
                            // A value of the wrong JSON type makes GetInt32 or DateTime.Parse
                            // throw, which the catch below turns into skipping only this run.
                            onMetadataLoaded?.Invoke(metadata);
                        }
                    }
                    catch
                    {
                        // Ignorer les fichiers corrompus
                    }
                }
            });
        }

        public async Task<List<ProcessingHistoryMetadata>> LoadAllHistoriesMetadataAsync()
        {
            var metadataList = new List<ProcessingHistoryMetadata>();
            await EnumerateHistoriesMetadataAsync(metadata => metadataList.Add(metadata));
            return metadataList.OrderByDescending(m => m.StartTime).ToList();
        }

        /// <summary>
        /// Extrait les années (entiers) depuis un JsonElement
        /// </summary>
        private static IReadOnlyList<int> ExtractYearsFromJson(System.Text.Json.JsonElement root)
        {
            var years = new List<int>();

            if (root.TryGetProperty("Years", out var yearsElement) && yearsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in yearsElement.EnumerateArray())
                {
                    if (item.TryGetInt32(out int year))
                    {
                        years.Add(year);
                    }
                }
            }

            return years;
        }

        /// <summary>
        /// Recomputes a run's years from its file list and re-saves the run; if no file list has
        /// entries, the history is left unchanged and nothing is written.
        /// </summary>
        public void MigrateHistoryYears(ProcessingHistory history)
        {
            try
            {
                // Récupérer tous les fichiers traités (réussis + fallback) pour l'analyse
                var allProcessedFiles = history.SuccessfullyProcessedFiles
                    .Concat(history.ProcessedWithFallbackDate)
                    .ToList();

                // Si aucun fichier n'est disponible, utiliser ProcessedFiles comme fallback
                if (allProcessedFiles.Count == 0)
                {
                    // Taken only when both the success and fallback lists are empty; if
                    // ProcessedFiles is empty too, the check below skips the update.
                    allProcessedFiles = history.ProcessedFiles;
                }

                if (allProcessedFiles.Count > 0)
                {
                    // Extraire les années depuis les fichiers source
                    var extractedYears = _directoryStatisticsService.ExtractYearsFromFiles(allProcessedFiles);

                    // Mettre à jour les années dans l'historique
                    history.Years = extractedYears;

                    // Sauvegarder l'historique mis à jour dans les deux emplacements
                    var timestamp = $"{history.StartTime:yyyyMMdd_HHmmss}";

                    // Mettre à jour dans l'App Data
                    var appDataPath = GetAppDataHistoryPath(timestamp);
                    // The application data copy is always rewritten, while the destination copy is
                    // rewritten only if that folder still exists, unlike SaveHistory which writes
                    // both unconditionally.
                    SaveHistoryToLocation(history, appDataPath);

                    // Mettre à jour dans le dossier destination
                    if (!string.IsNullOrEmpty(history.DestinationDirectory) &&
                        Directory.Exists(history.DestinationDirectory))
                    {
                        var localPath = GetLocalHistoryPath(history.DestinationDirectory, timestamp);
                        SaveHistoryToLocation(history, localPath);
                    }
                }
            }
            catch (Exception)
            {
                // En cas d'erreur lors de la migration, initialiser Years comme une liste vide
                history.Years = new List<int>();
            }
        }

        /// <summary>
        /// Removes both stored copies of a run, clears the cache and notifies listeners; errors are
        /// logged and then rethrown to the caller.
        /// </summary>
        public void DeleteHistory(ProcessingHistory history)
        {
            try
            {
                // Format du dossier: {date-temps}
                var timestamp = $"{history.StartTime:yyyyMMdd_HHmmss}";

                // Chercher le dossier App Data qui contient cet historique
                string? runDir = null;
                // Scans every run and matches on exact StartTime and destination rather than
                // rebuilding the folder name, since legacy folders sit outside the runs folder
                // under other names; reading each run may also convert legacy files along the way.
                foreach (var directory in GetAppDataRunDirectories())
                {
                    var historyFromFile = TryReadRunHistory(directory);
                    if (historyFromFile != null &&
                        historyFromFile.StartTime == history.StartTime &&
                        historyFromFile.DestinationDirectory == history.DestinationDirectory)
                    {
                        runDir = directory;
                        break;
                    }
                }

                // Supprimer le dossier local (à côté des photos): {dest}/.pixfolia/{date-temps}/
                var localPath = GetLocalHistoryPath(history.DestinationDirectory, timestamp);
                var localRunDir = localPath;

                // The destination copy is found by the second-resolution timestamp alone, so
                // another run that started in the same second shares this folder and is deleted
                // with it.
                if (Directory.Exists(localRunDir))
                {
                    Directory.Delete(localRunDir, true);
                }

                // Supprimer le dossier AppData s'il existe
                if (runDir != null && Directory.Exists(runDir))
                {
                    Directory.Delete(runDir, true);
                }

                // Invalider le cache pour forcer le rechargement
                _cachedHistories = null;
                HistoryUpdated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting history: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Writes one full set of run files into locationPath: report copies, the history file, the
        /// statistics file, then removes older-format files; all errors are logged and swallowed,
        /// so callers cannot tell whether the save succeeded.
        /// </summary>
        private void SaveHistoryToLocation(ProcessingHistory history, string locationPath)
        {
            try
            {
                Directory.CreateDirectory(locationPath);
                var parentDirectory = Path.GetDirectoryName(locationPath);
                // Only the destination-side path has the hidden folder as its parent, so the
                // hiding calls never touch application data folders.
                if (string.Equals(Path.GetFileName(parentDirectory), LOCAL_HISTORY_FOLDER, StringComparison.OrdinalIgnoreCase))
                {
                    InternalFolderHelper.EnsureHiddenDirectory(parentDirectory!);
                    InternalFolderHelper.MarkHidden(locationPath);
                }

                // Déterminer les chemins des fichiers de rapport à copier
                var structureMdInDest = Path.Combine(locationPath, "structure.md");
                var mappingMdInDest = Path.Combine(locationPath, "mapping.md");
                var summaryMdInDest = Path.Combine(locationPath, "summary.md");

                // Copier les fichiers de rapport s'ils existent
                CopyReportFile(history.StructureMarkdownPath, structureMdInDest);
                CopyReportFile(history.MappingMarkdownPath, mappingMdInDest);
                CopyReportFile(history.SummaryMarkdownPath, summaryMdInDest);

                // Copier aussi error.txt s'il existe
                var errorFilePath = Path.Combine(history.DestinationDirectory, "error.txt");
                if (File.Exists(errorFilePath))
                {
                    CopyReportFile(errorFilePath, Path.Combine(locationPath, "error.txt"));
                }

                // Copier l'historique mais avec les nouveaux chemins de rapport
                var modifiedHistory = new ProcessingHistory
                {
                    StartTime = history.StartTime,
                    EndTime = history.EndTime,
                    SourceDirectory = history.SourceDirectory,
                    DestinationDirectory = history.DestinationDirectory,
                    GenerateReports = history.GenerateReports,
                    StructureMarkdownPath = File.Exists(structureMdInDest) ? structureMdInDest : string.Empty,
                    MappingMarkdownPath = File.Exists(mappingMdInDest) ? mappingMdInDest : string.Empty,
                    SummaryMarkdownPath = File.Exists(summaryMdInDest) ? summaryMdInDest : string.Empty,
                    ProcessedFiles = history.ProcessedFiles != null ? new List<string>(history.ProcessedFiles) : new List<string>(),
                    TotalFilesProcessed = history.TotalFilesProcessed,
                    ErrorFiles = history.ErrorFiles != null ? new List<string>(history.ErrorFiles) : new List<string>(),
                    SuccessfullyProcessedFiles = history.SuccessfullyProcessedFiles != null ? new List<string>(history.SuccessfullyProcessedFiles) : new List<string>(),
                    ProcessedWithFallbackDate = history.ProcessedWithFallbackDate != null ? new List<string>(history.ProcessedWithFallbackDate) : new List<string>(),
                    FailedFiles = history.FailedFiles != null ? new List<PhotoFileWithError>(history.FailedFiles) : new List<PhotoFileWithError>(),
                    OrganizedFiles = history.OrganizedFiles != null ? new List<PhotoFileWithDestination>(history.OrganizedFiles) : new List<PhotoFileWithDestination>(),
                    Years = history.Years != null ? new List<int>(history.Years) : new List<int>(),
                    DuplicateCount = history.DuplicateCount,
                    SourceDuplicateCount = history.SourceDuplicateCount,
                    TotalPhotosInRun = history.TotalPhotosInRun,
                    TotalVideosInRun = history.TotalVideosInRun,
                    IsMobileSource = history.IsMobileSource,
                    MobileDeviceName = history.MobileDeviceName ?? string.Empty
                };

                var historyPath = Path.Combine(locationPath, RUN_HISTORY_FILE);
                _rootPcdtFileService.Write(historyPath, 6, modifiedHistory);

                // The statistics record also carries totals and rates read from the history
                // (TotalProcessed, SuccessRate, YearRange and others), so metadata listing can
                // avoid loading the full history.
                var statistics = new ProcessingHistoryStatistics
                {
                    StartTime = history.StartTime,
                    EndTime = history.EndTime,
                    SourceDirectory = history.SourceDirectory,
                    DestinationDirectory = history.DestinationDirectory,
                    StructureMarkdownPath = File.Exists(structureMdInDest) ? structureMdInDest : string.Empty,
                    MappingMarkdownPath = File.Exists(mappingMdInDest) ? mappingMdInDest : string.Empty,
                    SummaryMarkdownPath = File.Exists(summaryMdInDest) ? summaryMdInDest : string.Empty,
                    GenerateReports = history.GenerateReports,
                    TotalFilesProcessed = history.TotalFilesProcessed,
                    TotalProcessed = history.TotalProcessed,
                    TotalErrors = history.TotalErrors,
                    SuccessRate = history.SuccessRate,
                    ProcessingTimeSeconds = history.ProcessingTimeSeconds,
                    DuplicateCount = history.DuplicateCount,
                    SourceDuplicateCount = history.SourceDuplicateCount,
                    TotalPhotosInRun = history.TotalPhotosInRun,
                    TotalVideosInRun = history.TotalVideosInRun,
                    PhotoCount = history.PhotoCount,
                    Years = history.Years != null ? new List<int>(history.Years) : new List<int>(),
                    YearRange = history.YearRange,
                    IsMobileSource = history.IsMobileSource,
                    MobileDeviceName = history.MobileDeviceName ?? string.Empty
                };

                var statisticsPath = Path.Combine(locationPath, RUN_STATISTICS_FILE);
                _rootPcdtFileService.Write(statisticsPath, 7, statistics);
                InternalFolderHelper.MarkHidden(historyPath);
                InternalFolderHelper.MarkHidden(statisticsPath);
                // Only the JSON and snapstats legacy files are removed here; legacy pcdata files
                // stay until TryReadRunHistory or TryReadRunStatistics converts them.
                DeleteLegacyRunFiles(locationPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erreur lors de la sauvegarde de l'historique: {ex.Message}");
            }
        }

        private static void DeleteLegacyRunFiles(string locationPath)
        {
            try
            {
                // File.Delete does nothing for a missing file, so one throw from a locked file
                // skips the remaining deletions.
                File.Delete(Path.Combine(locationPath, LEGACY_RUN_HISTORY_FILE));
                File.Delete(Path.Combine(locationPath, LEGACY_RUN_STATISTICS_FILE));
                File.Delete(Path.Combine(locationPath, LEGACY_RUN_SNAPSTATS_FILE));
            }
            catch
            {
                // Ignorer les anciens fichiers verrouilles.
            }
        }

        private string GetAppDataBaseFolder()
        {
            return _pathProvider.ApplicationDataDirectory;
        }

        /// <summary>
        /// Lazily yields run folders from the runs folder first, then any other direct subfolder of
        /// the application data folder, skipping the runs folder itself and names already seen
        /// (case-insensitive); for example, runs/A and a top-level A give only runs/A.
        /// </summary>
        private IEnumerable<string> GetAppDataRunDirectories()
        {
            var baseFolder = GetAppDataBaseFolder();
            var runsFolder = Path.Combine(baseFolder, RUNS_FOLDER);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (Directory.Exists(runsFolder))
            {
                foreach (var dir in Directory.GetDirectories(runsFolder))
                {
                    seen.Add(Path.GetFileName(dir));
                    yield return dir;
                }
            }

            // Top-level folders that are not runs are yielded too; callers rely on the read
            // methods returning null to skip them.
            if (Directory.Exists(baseFolder))
            {
                foreach (var dir in Directory.GetDirectories(baseFolder))
                {
                    var name = Path.GetFileName(dir);
                    if (!string.Equals(name, RUNS_FOLDER, StringComparison.OrdinalIgnoreCase) && seen.Add(name))
                        yield return dir;
                }
            }
        }

        /// <summary>
        /// Tries the current history file, then the legacy pcdata file, then legacy JSON, returning
        /// the first found; legacy data is rewritten as the current file and the old file deleted.
        /// </summary>
        private ProcessingHistory? TryReadRunHistory(string directory)
        {
            var historyFile = Path.Combine(directory, RUN_HISTORY_FILE);
            // An unreadable current file yields null; exceptions from reading the pcdata file are
            // not caught here and reach the caller.
            if (File.Exists(historyFile))
            {
                try
                {
                    return _rootPcdtFileService.Read<ProcessingHistory>(historyFile, 6);
                }
                catch
                {
                    // Ignorer les fichiers corrompus
                    return null;
                }
            }

            var pcdtHistoryFile = Path.Combine(directory, LEGACY_RUN_HISTORY_PCDATA);
            if (File.Exists(pcdtHistoryFile))
            {
                var history = _rootPcdtFileService.Read<ProcessingHistory>(pcdtHistoryFile, 6);
                if (history != null)
                {
                    try
                    {
                        // If rewriting fails, the legacy file is kept and the history already read
                        // is still returned.
                        _rootPcdtFileService.Write(historyFile, 6, history);
                        InternalFolderHelper.MarkHidden(historyFile);
                        File.Delete(pcdtHistoryFile);
                    }
                    catch
                    {
                        // Garder le fichier legacy s'il n'a pas pu etre migre.
                    }
                }

                return history;
            }

            var legacyHistoryFile = Path.Combine(directory, LEGACY_RUN_HISTORY_FILE);
            if (!File.Exists(legacyHistoryFile))
                return null;

            // Any failure in this block, including writing the converted file or deleting the JSON
            // file, makes the method return null even when the JSON parsed.
            try
            {
                var json = File.ReadAllText(legacyHistoryFile);
                var history = System.Text.Json.JsonSerializer.Deserialize<ProcessingHistory>(json);
                if (history != null)
                {
                    Directory.CreateDirectory(directory);
                    _rootPcdtFileService.Write(historyFile, 6, history);
                    File.Delete(legacyHistoryFile);
                    return history;
                }
            }
            catch
            {
                // Ignorer les fichiers corrompus
            }

            return null;
        }

        /// <summary>
        /// Resolves statistics in order: the current file, else snapstats over pcdata, else legacy
        /// JSON; any legacy result is then saved as the current file and all legacy statistics
        /// files are deleted.
        /// </summary>
        private ProcessingHistoryStatistics? TryReadRunStatistics(string directory)
        {
            var statisticsFile = Path.Combine(directory, RUN_STATISTICS_FILE);
            if (File.Exists(statisticsFile))
                return _rootPcdtFileService.Read<ProcessingHistoryStatistics>(statisticsFile, 7);

            var pcdtStatisticsFile = Path.Combine(directory, LEGACY_RUN_STATISTICS_PCDATA);
            ProcessingHistoryStatistics? statistics = null;
            if (File.Exists(pcdtStatisticsFile))
            {
                try
                {
                    statistics = _rootPcdtFileService.Read<ProcessingHistoryStatistics>(pcdtStatisticsFile, 7);
                }
                catch
                {
                    // Ignorer le legacy pcdata illisible.
                }
            }

            var snapstatsStatisticsFile = Path.Combine(directory, LEGACY_RUN_SNAPSTATS_FILE);
            var legacyStatisticsFile = Path.Combine(directory, LEGACY_RUN_STATISTICS_FILE);

            // Preferer le format snapstats si disponible
            ProcessingHistoryStatistics? result = statistics; // garder PCDATA en fallback

            if (File.Exists(snapstatsStatisticsFile))
            {
                try
                {
                    // A successful read here replaces the pcdata result, including with null, so a
                    // snapstats file that reads as null can hide a readable pcdata file and leave
                    // only the JSON fallback.
                    result = _rootPcdtFileService.Read<ProcessingHistoryStatistics>(snapstatsStatisticsFile, 7);
                }
                catch
                {
                    // Ignorer snapstats vieux
                }
            }

            // Fallback vers JSON legacy si aucun autre format ne marche
            if (result == null && File.Exists(legacyStatisticsFile))
            {
                try
                {
                    var json = File.ReadAllText(legacyStatisticsFile);
                    result = System.Text.Json.JsonSerializer.Deserialize<ProcessingHistoryStatistics>(json);
                }
                catch
                {
                    // Ignorer les fichiers corrompus
                }
            }

            // Migration automatique vers run.statistics.pxf si besoin
            if (result != null)
            {
                try
                {
                    // Deletes run in order after the write, so if the write fails every legacy
                    // file stays and the next read tries the conversion again.
                    Directory.CreateDirectory(directory);
                    _rootPcdtFileService.Write(statisticsFile, 7, result);
                    InternalFolderHelper.MarkHidden(statisticsFile);
                    File.Delete(pcdtStatisticsFile);
                    File.Delete(snapstatsStatisticsFile);
                    File.Delete(legacyStatisticsFile);
                }
                catch
                {
                    // Garder les anciens fichiers s'ils ne peuvent pas etre migres.
                }

                // The result is returned even when saving or deleting failed.
                return result;
            }

            return null;
        }

        /// <summary>
        /// Copies a report if its source path is set and exists, overwriting any earlier copy;
        /// failures are only logged.
        /// </summary>
        private void CopyReportFile(string sourcePath, string destinationPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, destinationPath, true);

                    // Si c'est un fichier .md, aussi copier le .html correspondant s'il existe
                    if (Path.GetExtension(sourcePath).ToLower() == ".md")
                    {
                        var htmlPath = Path.ChangeExtension(sourcePath, ".html");
                        var htmlDestPath = Path.ChangeExtension(destinationPath, ".html");
                        if (File.Exists(htmlPath))
                        {
                            File.Copy(htmlPath, htmlDestPath, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erreur lors de la copie du fichier {sourcePath}: {ex.Message}");
            }
        }
    }
}
