/*
 * Applies a content change to the library that owns the changed folder. It then rebuilds the
 * overall collection totals by summing the saved statistics of every known library.
 */
using System;
using System.Linq;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services
{
    /// <summary>Keeps the per-library and total collection statistics in step with library content.</summary>
    public class LibraryStatsSyncService : ILibraryStatsSyncService
    {
        private ILibraryService _libraryService;
        private ILibraryStatisticsService _libraryStatisticsService;
        private IStatisticsService _statisticsService;
        public LibraryStatsSyncService(ILibraryService libraryService, ILibraryStatisticsService libraryStatisticsService, IStatisticsService statisticsService)
        {
            _libraryService = libraryService;
            _libraryStatisticsService = libraryStatisticsService;
            _statisticsService = statisticsService;
        }

        public void ApplyDelta(LibraryContentDelta delta)
        {
            try
            {
                var library = _libraryService.FindByPath(delta.LibraryDirectoryPath);
                // The delta's path is matched after normalization. A change under an unknown
                // folder updates nothing, not even the totals.
                if (library == null) return;

                _libraryStatisticsService.ApplyContentDelta(library, delta.PhotosDelta, delta.VideosDelta, delta.YearsToAdd, delta.YearsToRemove);

                // keep the aggregate collection statistics consistent with the per-library totals
                var totals = _libraryService.Libraries.Select(l => _libraryStatisticsService.LoadLibraryStatistics(l.Id)).ToList();
                _statisticsService.UpdateContentStatistics(totals.Sum(s => s.TotalPhotosProcessed),
                                           totals.Sum(s => s.TotalVideosProcessed),
                                           totals.SelectMany(s => s.Years));
            }
            catch (Exception)
            {
                // best-effort statistics upkeep must never break file operations
            }
        }
    }
}
