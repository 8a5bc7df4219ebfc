/*
 * Stores one statistics file per library under the application data libraries folder, named from
 * the library id. Each write method loads the current statistics, or a fresh record when the file
 * is missing, changes them and saves them straight back, so no state is held between calls. A write
 * method does nothing when an existing file cannot be read. Save stamps the current machine as last
 * modifier and, the first time, as creator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services
{
    public class LibraryStatisticsService : ILibraryStatisticsService
    {
        private const string LibrariesFolder = "libraries";
        private const string FileSuffix = "_library.pxf";
        private readonly IRootPcdtFileService _rootPcdtFileService;
        private readonly IMachineIdentityService? _machineIdentity;
        private readonly string _librariesDir;

        public LibraryStatisticsService() : this(new ApplicationDataPathProvider()) { }

        public LibraryStatisticsService(IApplicationDataPathProvider pathProvider, IRootPcdtFileService? rootPcdtFileService = null,
            IMachineIdentityService? machineIdentity = null)
        {
            _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
            _machineIdentity = machineIdentity;
            _librariesDir = pathProvider.GetApplicationDataSubPath(LibrariesFolder);
            Directory.CreateDirectory(_librariesDir);
        }

        /// <summary>
        /// The path is libraries/&lt;id&gt;_library.pxf, passed through EnsurePxfPath before use.
        /// </summary>
        private string GetFilePath(string libraryId) =>
            PhotoCleaner.Core.Helpers.PxfFileMigration.EnsurePxfPath(Path.Combine(_librariesDir, libraryId + FileSuffix));

        public LibraryStatistics LoadLibraryStatistics(string libraryId) => LoadLibraryStatistics(libraryId, out _);

        // readFailed reports that an existing file could not be read, so write methods leave it alone.
        private LibraryStatistics LoadLibraryStatistics(string libraryId, out bool readFailed)
        {
            readFailed = false;
            var filePath = GetFilePath(libraryId);
            if (File.Exists(filePath))
            {
                try
                {
                    var stats = _rootPcdtFileService.Read<LibraryStatistics>(filePath, 12);
                    if (stats != null)
                    {
                        stats.LibraryId = libraryId; // guard against a file that doesn't match its name
                        return stats;
                    }
                }
                catch (Exception)
                {
                    readFailed = true;
                    // fall through to empty statistics
                }
            }
            // This fresh record is not written here; it only reaches disk through one of the write
            // methods. Its dates use local time.
            return new LibraryStatistics
            {
                LibraryId = libraryId,
                FirstRunDate = DateTime.Now,
                LastRunDate = DateTime.Now,
                CreatedByMachineId = CurrentMachineId,
            };
        }

        public void RecordRun(LibraryEntry library, ProcessingHistory history)
        {
            var stats = LoadLibraryStatistics(library.Id, out var readFailed);
            if (readFailed)
                return;
            stats.Name = library.Name;
            stats.TotalRuns++;
            stats.TotalProcessingTimeSeconds += history.ProcessingTimeSeconds;
            stats.TotalErrors += history.TotalErrors;
            stats.LastRunDate = history.EndTime;
            // FirstRunDate takes the start time only on the first recorded run. Example: a missing
            // file gives TotalRuns 0, which becomes 1 just above.
            if (stats.TotalRuns == 1)
                stats.FirstRunDate = history.StartTime;
            Save(stats);
        }

        public void ApplyContentDelta(LibraryEntry library, long photosDelta, long videosDelta,
            IEnumerable<int> yearsToAdd, IEnumerable<int> yearsToRemove)
        {
            var stats = LoadLibraryStatistics(library.Id, out var readFailed);
            if (readFailed)
                return;
            stats.Name = library.Name;
            // Counts are clamped at zero: 5 photos with a delta of -8 stores 0, not -3.
            stats.TotalPhotosProcessed = Math.Max(0, stats.TotalPhotosProcessed + photosDelta);
            stats.TotalVideosProcessed = Math.Max(0, stats.TotalVideosProcessed + videosDelta);
            // Removals apply after additions, so a year in both lists ends up removed. Example:
            // [2019, 2021] plus [2020, 2021] minus [2019] gives [2020, 2021].
            stats.Years = stats.Years.Concat(yearsToAdd).Except(yearsToRemove).Distinct().OrderBy(y => y).ToList();
            Save(stats);
        }

        public void UpdateContentStatistics(LibraryEntry library, long totalPhotos, long totalVideos, IEnumerable<int> years)
        {
            var stats = LoadLibraryStatistics(library.Id, out var readFailed);
            if (readFailed)
                return;
            stats.Name = library.Name;
            // Unlike ApplyContentDelta, this replaces the totals and years outright, with no
            // clamping.
            stats.TotalPhotosProcessed = totalPhotos;
            stats.TotalVideosProcessed = totalVideos;
            stats.Years = years.Distinct().OrderBy(y => y).ToList();
            Save(stats);
        }

        private string? CurrentMachineId => _machineIdentity?.GetMachineGuid() is { Length: > 0 } id ? id : null;

        private void Save(LibraryStatistics stats)
        {
            stats.LastModifiedByMachineId = CurrentMachineId;
            // The creator is set only while it is still null, so it keeps the first machine that
            // saved the file.
            stats.CreatedByMachineId ??= CurrentMachineId;
            try
            {
                // Write failures are swallowed, and that call's change is lost.
                _rootPcdtFileService.Write(GetFilePath(stats.LibraryId), 12, stats);
            }
            catch (Exception)
            {
                // best-effort
            }
        }
    }
}
