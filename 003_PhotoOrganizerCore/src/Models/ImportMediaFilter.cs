/*
 * Narrows media selection to everything (0), photos only (1) or videos only (2), as taken by
 * IMediaImportService.
 */
namespace PhotoOrganizer.Core.Models;

public enum ImportMediaFilter
{
    All = 0,
    Photo = 1,
    Video = 2,
}
