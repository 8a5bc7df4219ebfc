/*
 * Finds which source media files already exist in a target by matching each file's name and byte
 * size against a set of target signatures. Both public methods build that target set first, then
 * filter the recursive source listing against it, so each source file costs one set lookup. The
 * target set comes from the library index when one exists for that exact directory, otherwise from
 * a disk scan. The media filter is applied to both sides: index entries are judged by their video
 * flag, disk files by the processor's name checks.
 */
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

public class MediaImportService : IMediaImportService
{
    private readonly IMediaProcessor _mediaProcessor;
    /// <summary>
    /// Optional; when null, the target is always scanned from disk.
    /// </summary>
    private readonly ILibraryContentService? _libraryContentService;

    public MediaImportService(
        IMediaProcessor mediaProcessor,
        ILibraryContentService? libraryContentService = null)
    {
        _mediaProcessor = mediaProcessor;
        _libraryContentService = libraryContentService;
    }

    public List<FileInfo> GetAlreadyImportedFiles(string sourceDir, string targetDir, ImportMediaFilter filter)
    {
        // A missing source or target directory yields an empty list rather than an exception.
        if (!Directory.Exists(sourceDir) || !Directory.Exists(targetDir))
            return [];

        var targetKeys = GetTargetSignatures(targetDir, filter);
        // Folder position is ignored: a source IMG_1.jpg of 2048 bytes matches any target file
        // named IMG_1.jpg of 2048 bytes anywhere in the tree, so matching rests on FileSignature
        // equality.
        return EnumerateMediaFiles(sourceDir, filter)
            .Where(sf => targetKeys.Contains(new FileSignature(sf.Name, sf.Length)))
            .ToList();
    }

    public List<FileSignature> GetAlreadyImportedFileKeys(string sourceDir, string targetDir, ImportMediaFilter filter)
    {
        if (!Directory.Exists(sourceDir) || !Directory.Exists(targetDir))
            return [];

        var targetKeys = GetTargetSignatures(targetDir, filter);
        // An empty target set skips the source scan entirely, since nothing could match.
        if (targetKeys.Count == 0)
            return [];

        return EnumerateMediaFiles(sourceDir, filter)
            .Select(sf => new FileSignature(sf.Name, sf.Length))
            .Where(targetKeys.Contains)
            .ToList();
    }

    /// <summary>
    /// Target = library index when available; otherwise fall back to a live directory scan.
    /// </summary>
    private HashSet<FileSignature> GetTargetSignatures(string targetDir, ImportMediaFilter filter)
    {
        // The index is used only when it exists for this exact directory; otherwise the disk is
        // scanned.
        if (_libraryContentService != null && _libraryContentService.HasIndex(targetDir))
        {
            return _libraryContentService.GetEntries(targetDir)
                .Where(e => MatchesIndexEntry(e, filter))
                .Select(e => new FileSignature(e.FileName, e.FileSizeBytes))
                .ToHashSet();
        }

        return EnumerateMediaFiles(targetDir, filter)
            .Select(f => new FileSignature(f.Name, f.Length))
            .ToHashSet();
    }

    /// <summary>
    /// Enumerate media files in a directory tree, skipping internal folders.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateMediaFiles(string dir, ImportMediaFilter filter)
    {
        // Lists the whole tree before filtering, so large targets without an index cost a full
        // recursive scan.
        return new DirectoryInfo(dir).GetFiles("*.*", SearchOption.AllDirectories)
            .Where(file => !InternalFolderHelper.IsInInternalFolder(file.FullName, dir))
            .Where(file => MatchesFilter(file.Name, filter));
    }

    /// <summary>
    /// Index entries carry only a video flag, so Photo means every non-video entry, and any other
    /// filter value accepts every entry, unlike disk files, which must still pass IsMedia.
    /// </summary>
    private bool MatchesIndexEntry(LibraryContentEntry entry, ImportMediaFilter filter) => filter switch
    {
        ImportMediaFilter.Photo => !entry.IsVideo,
        ImportMediaFilter.Video => entry.IsVideo,
        _ => true
    };

    /// <summary>
    /// Every value other than Photo and Video falls through to the general media check.
    /// </summary>
    private bool MatchesFilter(string fileName, ImportMediaFilter filter) => filter switch
    {
        ImportMediaFilter.Photo => _mediaProcessor.IsPhoto(fileName),
        ImportMediaFilter.Video => _mediaProcessor.IsVideo(fileName),
        _ => _mediaProcessor.IsMedia(fileName)
    };
}
