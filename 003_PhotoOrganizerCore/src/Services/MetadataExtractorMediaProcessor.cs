/*
 * Sorts files into photos and videos by extension, finds a capture date for each, and turns that
 * date into a year/month/day folder path. Photos are read with MetadataExtractor for the EXIF
 * original date, and videos with TagLib for the tagged date or year. If those are missing or fail,
 * the date comes from the path, then the file name, then the earlier of the write and creation
 * times. The batch and directory methods send every file through ExtractDateTaken and build
 * MediaFile records. The directory scan skips files inside internal folders under the root.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using System.Collections.Concurrent;
using PhotoCleaner.Core.Helpers;


namespace PhotoOrganizer.Core.Services;

public sealed class MetadataExtractorMediaProcessor : IMediaProcessor
{
    // Photo extensions
    private static readonly HashSet<string> _standardPhotoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".tiff", ".tif", ".gif", ".bmp",
        ".heic", ".heif", ".webp"
    };

    private static readonly HashSet<string> _proPhotoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".raw", ".cr2", ".nef", ".arw", ".dng", ".orf", ".rw2", ".pef"
    };


    // Video extensions
    private static readonly HashSet<string> _videoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".qt", ".avi", ".mkv", ".3gp", ".m4v",
        ".wmv", ".flv", ".webm", ".mpeg", ".mpg", ".mts", ".m2ts", ".ts"
    };


    // Combined supported extensions
    private static readonly HashSet<string> _photoExtensions = new HashSet<string>(_standardPhotoExtensions.Concat(_proPhotoExtensions), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static initializers run in textual order, so these combined sets must stay below the sets
    /// they concatenate, or they would read null fields.
    /// </summary>
    private static readonly HashSet<string> _supportedExtensions = new HashSet<string>(_photoExtensions.Concat(_videoExtensions), StringComparer.OrdinalIgnoreCase);

    public bool IsMedia(string filePath)
    {
        string extension = Path.GetExtension(filePath);
        // A file with no extension gives an empty string, which is in no set, so the result is
        // false.
        return _supportedExtensions.Contains(extension);
    }

    public bool IsPhoto(string filePath)
    {
        string extension = Path.GetExtension(filePath);
        return _photoExtensions.Contains(extension);
    }

    public bool IsVideo(string filePath)
    {
        string extension = Path.GetExtension(filePath);
        return _videoExtensions.Contains(extension);
    }

    public MediaType? GetMediaType(string filePath)
    {
        string extension = Path.GetExtension(filePath);
        if (_photoExtensions.Contains(extension))
            return MediaType.Photo;
        if (_videoExtensions.Contains(extension))
            return MediaType.Video;
        return null;
    }

    public DateTime? ExtractDateTaken(string filePath)
    {
        // A missing file returns null without trying the path or name parsers, so it gets no date
        // even if its name contains one.
        if (!File.Exists(filePath))
        {
            return null;
        }

        // Any exception from the type-specific extractors is swallowed, and control falls through
        // to the path and file-system fallback below.
        try
        {
            if (IsPhoto(filePath))
            {
                return ExtractPhotoDateTaken(filePath);
            }
            else if (IsVideo(filePath))
            {
                return ExtractVideoDateTaken(filePath);
            }
        }
        catch (Exception)
        {
        }

        // Also reached for files that are neither photos nor videos.
        return GetPathOrFileSystemDate(filePath);
    }

    public async Task<MediaFile> ProcessMediaAsync(string filePath, CancellationToken token)
    {
        // Task.Yield returns control to the caller first. The date extraction that follows is
        // synchronous.
        await Task.Yield();

        DateTime? dateTaken = ExtractDateTaken(filePath);
        // An unknown extension defaults to Photo. The batch overload only passes files that pass
        // IsMedia, so the default is not used on that path.
        MediaType mediaType = GetMediaType(filePath) ?? MediaType.Photo;

        return new MediaFile(filePath, Path.GetFileName(filePath), dateTaken, mediaType);
    }

    public async Task<IEnumerable<MediaFile>> ProcessMediaAsync(
        IEnumerable<string> filePaths,
        CancellationToken token,
        Action<int, int, string>? progressCallback = null)
    {
        var mediaFiles = new List<MediaFile>();
        // The input is materialized once, so the total is known before the loop and the source is
        // not enumerated twice.
        var pathsList = filePaths.ToList();
        int total = pathsList.Count;
        int current = 0;

        foreach (var filePath in pathsList)
        {
            // On cancellation the loop stops and returns the files gathered so far instead of
            // throwing.
            if (token.IsCancellationRequested)
                break;

            try
            {
                if (IsMedia(filePath))
                {
                    var mediaFile = await ProcessMediaAsync(filePath, token);
                    mediaFiles.Add(mediaFile);
                }
            }
            catch (Exception)
            {
            }

            // The count includes every path, even non-media and failed ones, so it reaches the
            // total when not cancelled. For example, three paths with one .txt report (1,3),
            // (2,3), (3,3).
            current++;
             // Report progress
             progressCallback?.Invoke(current, total, Path.GetFileName(filePath));
        }

        return mediaFiles;
    }

    public IEnumerable<MediaFile> ProcessDirectory(string directoryPath)
    {
        if (!System.IO.Directory.Exists(directoryPath))
        {
            throw new DirectoryNotFoundException($"Directory not found: {directoryPath}");
        }

        var mediaFiles = new List<MediaFile>();

        // Lists every file in every subdirectory. Filtering by extension happens per file in the
        // loop.
        var files = System.IO.Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories);

        foreach (var filePath in files)
        {
            if (IsMedia(filePath) && !InternalFolderHelper.IsInInternalFolder(filePath, directoryPath))
            {
                var dateTaken = ExtractDateTaken(filePath);
                var mediaType = GetMediaType(filePath) ?? MediaType.Photo;

                var mediaFile = new MediaFile(
                    sourcePath: filePath,
                    fileName: Path.GetFileName(filePath),
                    dateTaken: dateTaken,
                    mediaType: mediaType
                );

                mediaFiles.Add(mediaFile);
            }
        }

        return mediaFiles;
    }

    public string BuildDestinationFolder(MediaFile mediaFile)
    {
        if (mediaFile.DateTaken.HasValue)
        {
            // The day is padded to two digits, so a date on the 4th gives "04" under the year and
            // the month folder name.
            DateTime taken = mediaFile.DateTaken.Value;
            var year = taken.Year.ToString();
            var monthFolder = MonthFolderHelper.MonthFolderName(taken);
            var dayFolder = taken.Day.ToString("D2");
            return Path.Combine(year, monthFolder, dayFolder);
        }
        // Any file without a date goes to one fixed two-level folder.
        return Path.Combine("Sans Date", "Inconnu");
    }

    /// <summary>
    /// Same layout as above, but rooted at targetDirectory and always given a date.
    /// </summary>
    public string BuildDestinationFolder(string targetDirectory, DateTime dateTaken)
    {
        var year = dateTaken.Year.ToString();
        var monthFolder = MonthFolderHelper.MonthFolderName(dateTaken);
        var dayFolder = dateTaken.Day.ToString("D2");
        var datePath = Path.Combine(year, monthFolder, dayFolder);
        return Path.Combine(targetDirectory, datePath);
    }

    private static DateTime? ExtractPhotoDateTaken(string filePath)
    {
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(filePath);

            // Only the first Exif SubIFD directory and its DateTimeOriginal tag are used. Other
            // date tags are ignored.
            var exifSubIfdDirectory = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exifSubIfdDirectory != null)
            {
                if (exifSubIfdDirectory.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out DateTime dateTaken))
                {
                    return dateTaken;
                }
            }
        }
        catch (Exception)
        {
        }

        // Also reached when reading the metadata throws.
        return GetPathOrFileSystemDate(filePath);
    }

    private static DateTime? ExtractVideoDateTaken(string filePath)
    {
        try
        {
            using var file = TagLib.File.Create(filePath);
            TagLib.Tag tags = file.Tag;

            // The tagged date is preferred. A year alone becomes January 1 of that year; for
            // example, Year 2019 gives 2019-01-01.
            if (tags.DateTagged.HasValue)
            {
                return tags.DateTagged.Value;
            }

            if (tags.Year > 0)
            {
                return new DateTime((int)tags.Year, 1, 1);
            }
        }
        catch (Exception)
        {
        }

        return GetPathOrFileSystemDate(filePath);
    }

    /// <summary>
    /// The first non-null source wins: date segments in the path, then the file name, then the
    /// file-system times.
    /// </summary>
    private static DateTime? GetPathOrFileSystemDate(string filePath)
    {
        var datePath = PathDateParser.TryExtractDate(filePath);

        if (!datePath.HasValue)
        {
            var dateFilename = FileNameDateParser.TryExtractDate(Path.GetFileName(filePath));

            return dateFilename ?? GetFileSystemDate(filePath);
        }
        else
        {
            return datePath;
        }
    }

    private static DateTime? GetFileSystemDate(string filePath)
    {
        try
        {
            var lastWriteTime = File.GetLastWriteTime(filePath);
            var creationTime = File.GetCreationTime(filePath);
            // Takes the earlier of the two times. If a file was written years before its creation
            // time was set, the write time is used.
            return lastWriteTime < creationTime ? lastWriteTime : creationTime;
        }
        catch (Exception)
        {
            // Any failure while reading the times gives null, which leaves the file undated.
            return null;
        }
    }
}
