/*
 * Builds the global statistics from stored run histories: once, when no run has been counted yet,
 * or on demand as a full rebuild. Both paths reset the statistics and replay the histories oldest
 * first by StartTime, passing each history and its year list. Errors are written only to the debug
 * output and never thrown.
 */
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

public class StatisticsMigrationService
{
    private readonly IStatisticsService _statisticsService;
    private readonly IHistoryService _historyService;

    public StatisticsMigrationService(
        IStatisticsService statisticsService,
        IHistoryService historyService)
    {
        _statisticsService = statisticsService;
        _historyService = historyService;
    }

    public void MigrateExistingHistories()
    {
        try
        {
            var existingStats = _statisticsService.GetGlobalStatistics();
            // Any counted run means statistics already exist, so migration does nothing from then
            // on.
            if (existingStats.TotalRuns > 0)
            {
                // Statistics already initialized
                return;
            }

            var histories = _historyService.GetAllHistories();
            if (!histories.Any())
            {
                return;
            }

            // Reset statistics to ensure clean state
            _statisticsService.ResetStatistics();

            // Process each history in chronological order
            var sortedHistories = histories.OrderBy(h => h.StartTime);
            
            foreach (var history in sortedHistories)
            {
                // A history with null Years is still replayed, with an empty year list.
                var years = history.Years ?? new List<int>();
                _statisticsService.UpdateStatisticsWithYears(history, years);
            }
        }
        catch (Exception ex)
        {
            // Log error but don't fail startup
            System.Diagnostics.Debug.WriteLine($"Migration error: {ex.Message}");
        }
    }

    public void RebuildStatistics()
    {
        try
        {
            // The reset comes before the histories are read, so if GetAllHistories throws, the
            // statistics are left empty.
            _statisticsService.ResetStatistics();
            var histories = _historyService.GetAllHistories();
            
            foreach (var history in histories.OrderBy(h => h.StartTime))
            {
                var years = history.Years ?? new List<int>();
                _statisticsService.UpdateStatisticsWithYears(history, years);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Rebuild error: {ex.Message}");
        }
    }
}
