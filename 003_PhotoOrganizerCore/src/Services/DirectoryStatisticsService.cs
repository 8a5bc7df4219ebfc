/*
 * Keeps cumulative sorting-run statistics for each output folder in a hidden subfolder of that
 * folder, moving an older JSON file into the current format when one is found. Every path lookup
 * first runs the local-history migration service. Every save stamps the document with the machine
 * identity when one was supplied. UpdateDirectoryStatistics folds one run's history into the
 * stored totals, using years that ExtractYearsFromFiles reads from photo metadata.
 * GetAllDirectoryStatistics rebuilds missing files from the processing histories, then lists all
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services
{
    public class DirectoryStatisticsService : IDirectoryStatisticsService
    {
        private const string StatisticsFileName = "statistics.pxf";
        private const string LegacyStatisticsFileName = "statistics.json";
        private const string LocalHistoryFolder = ".pixfolia";
        private readonly IFileSystemService _fileSystemService;
        private readonly IRootPcdtFileService _rootPcdtFileService;
        private readonly ILocalHistoryMigrationService _localHistoryMigrationService;
        private readonly IApplicationDataPathProvider _pathProvider;
        /// <summary>
        /// Optional. When it is null, Stamp leaves both machine-id fields null.
        /// </summary>
        private readonly IMachineIdentityService? _machineIdentity;
        
        /// <summary>
        /// Passes a fresh ApplicationDataPathProvider and no machine identity, so documents saved
        /// through an instance built here are never stamped with an id.
        /// </summary>
        public DirectoryStatisticsService(IFileSystemService fileSystemService, IRootPcdtFileService rootPcdtFileService = null, ILocalHistoryMigrationService localHistoryMigrationService = null)
            : this(fileSystemService, new ApplicationDataPathProvider(), rootPcdtFileService, localHistoryMigrationService, null)
        {
        }

        public DirectoryStatisticsService(IFileSystemService fileSystemService, IApplicationDataPathProvider pathProvider, IRootPcdtFileService? rootPcdtFileService = null, ILocalHistoryMigrationService? localHistoryMigrationService = null, IMachineIdentityService? machineIdentity = null)
        {
            _fileSystemService = fileSystemService;
            _pathProvider = pathProvider;
            _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
            _localHistoryMigrationService = localHistoryMigrationService ?? new LocalHistoryMigrationService(_fileSystemService);
            _machineIdentity = machineIdentity; // null = no machine id is stamped
        }

        private string GetStatisticsFilePath(string targetDirectory)
        {
            // Migrate runs on every lookup, before the path is built, so a folder is moved to its
            // current layout before its statistics file is read or written. A single load or save
            // calls it more than once.
            _localHistoryMigrationService.Migrate(targetDirectory);
            var localHistoryPath = Path.Combine(targetDirectory, LocalHistoryFolder);
            return Path.Combine(localHistoryPath, StatisticsFileName);
        }

        private void EnsureLocalHistoryDirectory(string targetDirectory)
        {
            var localHistoryPath = Path.Combine(targetDirectory, LocalHistoryFolder);
            PhotoCleaner.Core.Helpers.InternalFolderHelper.EnsureHiddenDirectory(localHistoryPath);
        }

        public DirectoryStatistics LoadDirectoryStatistics(string targetDirectory)
        {
            var statisticsPath = GetStatisticsFilePath(targetDirectory);

            if (_fileSystemService.FileExists(statisticsPath))
            {
                // Read and Write for this file both pass 8. The stored DirectoryPath is
                // overwritten with the folder that was asked for, so the result reports the path
                // it was loaded from.
                var stats = _rootPcdtFileService.Read<DirectoryStatistics>(statisticsPath, 8);
                if (stats != null)
                {
                    stats.DirectoryPath = targetDirectory;
                    // Self-heal: a document without origin metadata is saved
                    // again so that it gets stamped.
                    if (stats.CreatedByMachineId == null || stats.LastModifiedByMachineId == null)
                    {
                        // With no machine identity, Stamp leaves both ids null, so this branch
                        // rewrites the file on every load.
                        SaveDirectoryStatistics(stats);
                    }
                    return stats;
                }
            }

            var legacyStatisticsFilePath = Path.Combine(Path.Combine(targetDirectory, LocalHistoryFolder), LegacyStatisticsFileName);
            if (_fileSystemService.FileExists(legacyStatisticsFilePath))
            {
                try
                {
                    var json = _fileSystemService.ReadAllText(legacyStatisticsFilePath);
                    // A JSON null becomes an empty DirectoryStatistics, which is still written in
                    // the current format and replaces the old file.
                    var stats = System.Text.Json.JsonSerializer.Deserialize<DirectoryStatistics>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new DirectoryStatistics();
                    stats.DirectoryPath = targetDirectory;
                    Stamp(stats);
                    
                    EnsureLocalHistoryDirectory(targetDirectory);
                    // Written directly rather than through SaveDirectoryStatistics, so the file is
                    // not marked hidden here.
                    _rootPcdtFileService.Write(statisticsPath, 8, stats);
                    try
                    {
                        // A failed delete is ignored. The current file exists by now and is read
                        // first on later loads.
                        System.IO.File.Delete(legacyStatisticsFilePath);
                    }
                    catch
                    {
                    }
                    return stats;
                }
                catch (Exception ex)
                {
                    // If loading fails, continue to create new statistics
                }
            }

            // Used when neither file yields data. Both dates are now; UpdateDirectoryStatistics
            // replaces the first date on a first run. Nothing is written here, so the folder gets
            // a file only on the next save.
            return new DirectoryStatistics
            {
                DirectoryPath = targetDirectory,
                FirstProcessingDate = DateTime.Now,
                LastProcessingDate = DateTime.Now
            };
        }

        public void SaveDirectoryStatistics(DirectoryStatistics statistics)
        {
            try
            {
                // The hidden folder is ensured before the path lookup and the write. Any failure
                // in this block, including a null DirectoryPath, is swallowed.
                EnsureLocalHistoryDirectory(statistics.DirectoryPath);
                Stamp(statistics);
                var statisticsPath = GetStatisticsFilePath(statistics.DirectoryPath);
                _rootPcdtFileService.Write(statisticsPath, 8, statistics);
                PhotoCleaner.Core.Helpers.InternalFolderHelper.MarkHidden(statisticsPath);

                var legacyPath = Path.Combine(Path.Combine(statistics.DirectoryPath, LocalHistoryFolder), LegacyStatisticsFileName);
                // Removes a leftover JSON file after each save, so an old file does not stay
                // beside the current one once a save succeeds.
                if (File.Exists(legacyPath)) File.Delete(legacyPath);
            }
            catch (Exception ex)
            {
            }
        }

        private void Stamp(DirectoryStatistics statistics)
        {
            // Example: a machine GUID of "abc" sets LastModifiedByMachineId to "abc". A null or
            // empty result, or no identity service, sets it to null.
            statistics.LastModifiedByMachineId = _machineIdentity?.GetMachineGuid() is { Length: > 0 } id ? id : null;
            // Filled only while still null, so the first machine that stamped the document stays
            // recorded as its creator.
            statistics.CreatedByMachineId ??= statistics.LastModifiedByMachineId;
        }

        public void UpdateDirectoryStatistics(string targetDirectory, ProcessingHistory history, List<int> extractedYears)
        {
            // Loading also migrates and may save once for self-healing before the totals are
            // added.
            var statistics = LoadDirectoryStatistics(targetDirectory);

            statistics.TotalPhotoCount += history.PhotoCount;
            statistics.TotalVideoCount += history.TotalVideosInRun;
            statistics.TotalPhotosDiscovered += history.TotalPhotosInRun;
            statistics.TotalVideosDiscovered += history.TotalVideosInRun;
            statistics.TotalDuplicateCount += history.DuplicateCount;
            statistics.ProcessingRunCount += 1;
            statistics.LastProcessingDate = history.EndTime;

            // The count reaches 1 only for a folder with no earlier runs. The placeholder date of
            // now from LoadDirectoryStatistics is then replaced by the run's start time and kept
            // afterwards.
            if (statistics.ProcessingRunCount == 1)
            {
                statistics.FirstProcessingDate = history.StartTime;
            }

            // Example: stored years [2019, 2021] and extracted years [2021, 2018] give [2018,
            // 2019, 2021]. Duplicates are dropped and the list stays ascending.
            var combinedYears = statistics.Years.Concat(extractedYears).Distinct().OrderBy(y => y).ToList();
            statistics.Years = combinedYears;

            SaveDirectoryStatistics(statistics);
        }

        public List<int> ExtractYearsFromFiles(IEnumerable<string> filePaths)
        {
            // A set, so many photos from one year count once. The result is returned in ascending
            // order.
            var years = new HashSet<int>();

            foreach (var filePath in filePaths)
            {
                try
                {
                    // Files whose year can't be found return null and are simply not counted.
                    var year = ExtractYearFromPhoto(filePath);
                    if (year.HasValue)
                    {
                        years.Add(year.Value);
                    }
                }
                catch (Exception ex)
                {
                    // Skip files that can't be read
                }
            }

            return years.OrderBy(y => y).ToList();
        }

        private int? ExtractYearFromPhoto(string filePath)
        {
            try
            {
                using var stream = _fileSystemService.OpenRead(filePath);
                var directories = ImageMetadataReader.ReadMetadata(stream);
                // Only the first Exif SubIFD directory is consulted.
                var exifSubIfdDirectory = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();

                if (exifSubIfdDirectory != null)
                {
                    // Sources are tried in order: original capture time, then the EXIF date-time
                    // tag, then file creation time, then last write time. Each counts only if its
                    // year lies from 1990 up to the current year. Example: an original date in
                    // 1985 is rejected, and the next source is tried.
                    if (exifSubIfdDirectory.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var dateTimeOriginal))
                    {
                        if (dateTimeOriginal.Year >= 1990 && dateTimeOriginal.Year <= DateTime.Now.Year)
                        {
                            return dateTimeOriginal.Year;
                        }
                    }

                    if (exifSubIfdDirectory.TryGetDateTime(ExifDirectoryBase.TagDateTime, out var dateTime))
                    {
                        if (dateTime.Year >= 1990 && dateTime.Year <= DateTime.Now.Year)
                        {
                            return dateTime.Year;
                        }
                    }
                }

                // Reached when there is no Exif SubIFD directory or neither tag gives a year in
                // range.
                var fileInfo = new FileInfo(filePath);
                var creationTime = fileInfo.CreationTime;
                if (creationTime.Year >= 1990 && creationTime.Year <= DateTime.Now.Year)
                {
                    return creationTime.Year;
                }

                var lastWriteTime = fileInfo.LastWriteTime;
                if (lastWriteTime.Year >= 1990 && lastWriteTime.Year <= DateTime.Now.Year)
                {
                    return lastWriteTime.Year;
                }
            }
            catch (Exception ex)
            {
                // Try to get date from file info as fallback
                try
                {
                    // Reached when opening or parsing the file throws. The same two file-system
                    // times are tried without the metadata.
                    var fileInfo = new FileInfo(filePath);
                    var creationTime = fileInfo.CreationTime;
                    if (creationTime.Year >= 1990 && creationTime.Year <= DateTime.Now.Year)
                    {
                        return creationTime.Year;
                    }
                    
                    var lastWriteTime = fileInfo.LastWriteTime;
                    if (lastWriteTime.Year >= 1990 && lastWriteTime.Year <= DateTime.Now.Year)
                    {
                        return lastWriteTime.Year;
                    }
                }
                catch
                {
                    // Skip if all attempts fail
                }
            }

            // Null when no source gives a year in range.
            return null;
        }

        public List<DirectoryStatistics> GetAllDirectoryStatistics()
        {
            var allStatistics = new List<DirectoryStatistics>();

            try
            {
                // A new HistoryService is built on each call, and this instance is passed into it.
                var historyService = new HistoryService(new StatisticsService(_pathProvider), this, _pathProvider);
                var allHistories = historyService.GetAllHistories();

                // Histories without a destination are dropped. Grouping ignores case, so D:\Photos
                // and d:\photos form one group keyed by the first spelling seen.
                var historiesByOutput = allHistories
                    .Where(history => !string.IsNullOrEmpty(history.DestinationDirectory))
                    .GroupBy(history => history.DestinationDirectory!, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var grouping in historiesByOutput)
                {
                    var directory = grouping.Key;

                    try
                    {
                        // Loading first lets a legacy JSON file be migrated. Only if no current
                        // file exists after that are the statistics rebuilt from the histories and
                        // saved.
                        var storedStats = LoadDirectoryStatistics(directory);
                        if (!_fileSystemService.FileExists(GetStatisticsFilePath(directory)))
                        {
                            storedStats = BuildDirectoryStatisticsFromHistories(directory, grouping.ToList());
                            SaveDirectoryStatistics(storedStats);
                        }

                        // Folders with neither media nor runs are left out.
                        if (storedStats.TotalMediaCount > 0 || storedStats.ProcessingRunCount > 0)
                        {
                            allStatistics.Add(storedStats);
                        }
                    }
                    catch (Exception ex)
                    {
                        
                    }
                }
            }
            catch (Exception ex)
            {
                
            }

            // Largest folders first. Equal counts are ordered by path, ignoring case.
            return allStatistics
                .OrderByDescending(stats => stats.TotalMediaCount)
                .ThenBy(stats => stats.DirectoryPath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private DirectoryStatistics BuildDirectoryStatisticsFromHistories(string directory, List<ProcessingHistory> histories)
        {
            var statistics = new DirectoryStatistics
            {
                DirectoryPath = directory
            };

            // Histories are taken in start-time order. Counts are summed the same way as in
            // UpdateDirectoryStatistics.
            foreach (var history in histories.OrderBy(h => h.StartTime))
            {
                statistics.TotalPhotoCount += history.PhotoCount;
                statistics.TotalVideoCount += history.TotalVideosInRun;
                statistics.TotalPhotosDiscovered += history.TotalPhotosInRun;
                statistics.TotalVideosDiscovered += history.TotalVideosInRun;
                statistics.TotalDuplicateCount += history.DuplicateCount;
                statistics.ProcessingRunCount += 1;

                // The MinValue check treats an unset date as empty, so the first history's start
                // time is taken.
                if (statistics.FirstProcessingDate == DateTime.MinValue || history.StartTime < statistics.FirstProcessingDate)
                {
                    statistics.FirstProcessingDate = history.StartTime;
                }

                if (history.EndTime > statistics.LastProcessingDate)
                {
                    statistics.LastProcessingDate = history.EndTime;
                }

                // A history with null Years adds nothing. The Contains check keeps each year once,
                // and the list is sorted after the loop.
                foreach (var year in history.Years ?? new List<int>())
                {
                    if (!statistics.Years.Contains(year))
                    {
                        statistics.Years.Add(year);
                    }
                }
            }

            statistics.Years = statistics.Years.OrderBy(y => y).ToList();
            return statistics;
        }
    }
}
