/*
 * Keeps one cached GlobalStatistics object holding the running totals of photos, videos, runs,
 * processing time, errors, mobile transfers and years, and writes it through IRootPcdtFileService
 * to statistics.pxf in the application data directory. GetGlobalStatistics loads that object once.
 * When no .pxf file exists, it first moves an older statistics.pcdata or statistics.json file into
 * the current format. Every other public method goes through GetGlobalStatistics, changes the same
 * cached instance and saves it. Saving never throws, and the Changed event fires only when a write
 * completes.
 */
using System.Text.Json;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services;

public class StatisticsService : IStatisticsService
{
    internal const string StatisticsFileName = "statistics.pxf";
    private const string LegacyPcdataStatisticsFileName = "statistics.pcdata";
    private const string LegacyStatisticsFileName = "statistics.json";
    private const string AppDataFolder = "Selletix";

    private readonly string _statisticsFilePath;
    private readonly string _legacyStatisticsFilePath;
    private readonly IRootPcdtFileService _rootPcdtFileService;
    /// <summary>
    /// Null until the first GetGlobalStatistics call; after that it is the single in-memory copy
    /// that all update methods change and save. RestoreStatisticsFromFile sets it back to null to
    /// force a reload from disk.
    /// </summary>
    private GlobalStatistics? _cachedStatistics;

    /// <summary>
    /// Raised after a successful write of <c>statistics.pxf</c>. Not raised when the save fails.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatisticsService"/> class.
    /// </summary>
    public StatisticsService() : this(new ApplicationDataPathProvider())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StatisticsService"/> class with specified path provider.
    /// </summary>
    /// <param name="pathProvider">The path provider for application data directory.</param>
    public StatisticsService(IApplicationDataPathProvider pathProvider) : this(pathProvider, null)
    {
    }

    /// <summary>
    /// Uses the provider's subpath for an empty string as the application data directory itself.
    /// </summary>
    public StatisticsService(IApplicationDataPathProvider pathProvider, IRootPcdtFileService? rootPcdtFileService)
        : this(pathProvider.GetApplicationDataSubPath(string.Empty), rootPcdtFileService)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StatisticsService"/> class with specified application data directory.
    /// </summary>
    /// <param name="appDataDirectory">The application data directory path.</param>
    public StatisticsService(string appDataDirectory) : this(appDataDirectory, null)
    {
    }

    /// <summary>
    /// A null file service falls back to a new RootPcdtFileService, and the directory is created
    /// here so the folder exists before the first save.
    /// </summary>
    public StatisticsService(string appDataDirectory, IRootPcdtFileService? rootPcdtFileService)
    {
        _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
        Directory.CreateDirectory(appDataDirectory);
        _statisticsFilePath = Path.Combine(appDataDirectory, StatisticsFileName);
        _legacyStatisticsFilePath = Path.Combine(appDataDirectory, LegacyStatisticsFileName);
    }

    /// <summary>
    /// Sources are tried in a fixed order: cache, statistics.pxf, statistics.pcdata,
    /// statistics.json, then fresh defaults. Any read or parse error returns defaults and caches
    /// them, so a broken file is not read again in this process, and the next save writes a .pxf
    /// file that takes precedence from then on.
    /// </summary>
    public GlobalStatistics GetGlobalStatistics()
    {
        if (_cachedStatistics != null)
        {
            return _cachedStatistics;
        }

        if (File.Exists(_statisticsFilePath))
        {
            try
            {
                _cachedStatistics = _rootPcdtFileService.Read<GlobalStatistics>(_statisticsFilePath, 4);
                return _cachedStatistics ?? CreateDefaultStatistics();
            }
            catch (Exception)
            {
                _cachedStatistics = CreateDefaultStatistics();
                return _cachedStatistics;
            }
        }

        // The .pcdata path sits beside the .pxf file, so it is built from that file's directory.
        var legacyPcdataStatisticsFilePath = Path.Combine(Path.GetDirectoryName(_statisticsFilePath)!, LegacyPcdataStatisticsFileName);
        if (File.Exists(legacyPcdataStatisticsFilePath))
        {
            try
            {
                _cachedStatistics = _rootPcdtFileService.Read<GlobalStatistics>(legacyPcdataStatisticsFilePath, 4)
                    ?? CreateDefaultStatistics();
                // Migration writes the .pxf file before deleting the legacy one, so later loads
                // take the first branch.
                SaveStatistics(_cachedStatistics);
                if (File.Exists(_statisticsFilePath))
                {
                    File.Delete(legacyPcdataStatisticsFilePath);
                }
                return _cachedStatistics;
            }
            catch (Exception)
            {
                _cachedStatistics = CreateDefaultStatistics();
                return _cachedStatistics;
            }
        }

        // Migration: fall back to the legacy JSON statistics.json
        if (File.Exists(_legacyStatisticsFilePath))
        {
            try
            {
                var json = File.ReadAllText(_legacyStatisticsFilePath);
                // Case-insensitive matching lets JSON keys differ in casing from the
                // GlobalStatistics property names, and a literal null document yields defaults.
                _cachedStatistics = JsonSerializer.Deserialize<GlobalStatistics>(json, new JsonSerializerOptions
                { PropertyNameCaseInsensitive = true }) ?? CreateDefaultStatistics();
                SaveStatistics(_cachedStatistics);
                if (File.Exists(_statisticsFilePath))
                {
                    File.Delete(_legacyStatisticsFilePath);
                }
                return _cachedStatistics;
            }
            catch (Exception)
            {
                _cachedStatistics = CreateDefaultStatistics();
                return _cachedStatistics;
            }
        }

        _cachedStatistics = CreateDefaultStatistics();
        return _cachedStatistics;
    }

    /// <summary>
    /// Adds one run's counts to the totals instead of replacing them, and merges the run's years
    /// into the stored list.
    /// </summary>
    public void UpdateStatisticsWithYears(ProcessingHistory history, List<int> extractedYears)
    {
        var stats = GetGlobalStatistics();

        // Update media counts from history (only increment, don't override with potentially stale cache)
        stats.TotalPhotosProcessed += history.TotalPhotosInRun;
        stats.TotalVideosProcessed += history.TotalVideosInRun;
        stats.TotalRuns++;
        stats.TotalProcessingTimeSeconds += history.ProcessingTimeSeconds;
        stats.TotalErrors += history.TotalErrors;
        stats.LastRunDate = history.EndTime;

        // TotalRuns reaches 1 only on the first run after defaults or a reset, so FirstRunDate
        // replaces the DateTime.Now placeholder from CreateDefaultStatistics with the run's start
        // time.
        if (stats.TotalRuns == 1)
        {
            stats.FirstRunDate = history.StartTime;
        }

        // Update years list (cumulative, avoid duplicates)
        var allYears = stats.Years.Concat(extractedYears).Distinct().OrderBy(y => y).ToList();
        // Example: stored years [3, 1] plus extracted [1, 2] give [1, 2, 3]; duplicates collapse
        // and the list is always sorted ascending.
        stats.Years = allYears;

        SaveStatistics(stats);
        _cachedStatistics = stats;
    }

    /// <summary>
    /// Unlike UpdateStatisticsWithYears, this overwrites the photo and video totals and replaces
    /// the year list with the given set, leaving runs, time and errors untouched.
    /// </summary>
    public void UpdateContentStatistics(long totalPhotos, long totalVideos, IEnumerable<int> years)
    {
        var stats = GetGlobalStatistics();
        stats.TotalPhotosProcessed = totalPhotos;
        stats.TotalVideosProcessed = totalVideos;
        stats.Years = years.Distinct().OrderBy(y => y).ToList();
        SaveStatistics(stats);
        _cachedStatistics = stats;
    }

    /// <summary>
    /// Counts a run without touching media totals or years; the first-run rule matches
    /// UpdateStatisticsWithYears.
    /// </summary>
    public void RecordRun(ProcessingHistory history)
    {
        var stats = GetGlobalStatistics();

        stats.TotalRuns++;
        stats.TotalProcessingTimeSeconds += history.ProcessingTimeSeconds;
        stats.TotalErrors += history.TotalErrors;
        stats.LastRunDate = history.EndTime;

        if (stats.TotalRuns == 1)
        {
            stats.FirstRunDate = history.StartTime;
        }

        SaveStatistics(stats);
        _cachedStatistics = stats;
    }

    /// <summary>
    /// Saves a fresh default object, so FirstRunDate and LastRunDate hold the reset time until the
    /// next run.
    /// </summary>
    public void ResetStatistics()
    {
        var stats = CreateDefaultStatistics();
        SaveStatistics(stats);
        _cachedStatistics = stats;
    }

    public double GetAverageProcessingTimePerPhoto()
    {
        var stats = GetGlobalStatistics();
        return stats.AverageTimePerPhoto;
    }

    public long GetTotalPhotosProcessed()
    {
        var stats = GetGlobalStatistics();
        return stats.TotalPhotosProcessed;
    }

    public long GetTotalVideosProcessed()
    {
        var stats = GetGlobalStatistics();
        return stats.TotalVideosProcessed;
    }

    public long GetTotalMediaProcessed()
    {
        var stats = GetGlobalStatistics();
        return stats.TotalMediaProcessed;
    }

    public void RecordMobilePhotoTransferred()
    {
        var stats = GetGlobalStatistics();
        stats.TotalMobilePhotosTransferred++;
        SaveStatistics(stats);
        _cachedStatistics = stats;
    }

    public long GetTotalMobilePhotosTransferred()
    {
        var stats = GetGlobalStatistics();
        return stats.TotalMobilePhotosTransferred;
    }

    /// <summary>
    /// Restores statistics from files when all data has been lost in registry.
    /// Reads statistics from the statistics file and restores the media count from registry.
    /// </summary>
    /// <param name="totalPhotosFromRegistry">The total photos count from registry</param>
    public void RestoreStatisticsFromFile(long totalPhotosFromRegistry)
    {
        // Builds a new object from the loaded statistics, taking the photo total from the
        // argument; the remaining totals are copied from the loaded statistics.
        try
        {
            // Load statistics from file if available
            var stats = GetGlobalStatistics();

            // Restore media count from registry (most reliable source)
            var restoredStats = new GlobalStatistics
            {
                TotalPhotosProcessed = totalPhotosFromRegistry,
                TotalVideosProcessed = stats.TotalVideosProcessed,
                TotalMobilePhotosTransferred = stats.TotalMobilePhotosTransferred,
                TotalRuns = stats.TotalRuns,
                TotalProcessingTimeSeconds = stats.TotalProcessingTimeSeconds,
                TotalErrors = stats.TotalErrors,
                FirstRunDate = stats.FirstRunDate,
                LastRunDate = stats.LastRunDate,
                Years = stats.Years
            };

            SaveStatistics(restoredStats);
            // Makes the next GetGlobalStatistics call reload from disk instead of returning the
            // object from before the restore.
            _cachedStatistics = null; // Clear cache to force reload
        }
        catch (Exception)
        {
            throw;
        }
    }

    private static GlobalStatistics CreateDefaultStatistics()
    {
        return new GlobalStatistics
        {
            FirstRunDate = DateTime.Now,
            LastRunDate = DateTime.Now
        };
    }

    /// <summary>
    /// Exceptions from the write are swallowed, so callers never see a failure and the cached
    /// object keeps its new values even when the file was not updated. Changed is raised only after
    /// the write returns.
    /// </summary>
    private void SaveStatistics(GlobalStatistics statistics)
    {
        try
        {
            _rootPcdtFileService.Write<GlobalStatistics>(_statisticsFilePath, 4, statistics);
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Statistics save failure is not critical for application functionality
        }
    }
}
