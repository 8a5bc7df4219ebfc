/*
 * Names, creates and hides the app's internal folders: the per-library ".pixfolia" folder (and its
 * legacy ".photocleaner" name) and the ".thumbs" folder that sits next to each media file. All of
 * them start with a dot, which is what hides them on Linux and macOS; on Windows (and macOS) the
 * Hidden attribute is set as well. Thumbnails are JPEGs named after the full media file name, so
 * "IMG_0001.HEIC" and "IMG_0001.MOV" never share one: ".thumbs/IMG_0001.HEIC.jpg" for the small
 * one and ".thumbs/IMG_0001.HEIC_large.jpg" for the large preview.
 */
namespace PhotoCleaner.Core.Helpers;

public static class InternalFolderHelper
{
    private const string ThumbnailFolderName = ".thumbs";
    private const string ThumbnailExtension = ".jpg";
    private const string LargeThumbnailSuffix = "_large";

    /// <summary>
    /// Folder names that scans skip, compared case-insensitively: the app folder, its legacy name
    /// (also spelled ".PhotoCleaner" for run reports), the thumbnail folder and its legacy ".pix".
    /// </summary>
    private static readonly HashSet<string> InternalFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pixfolia", ".photocleaner", ThumbnailFolderName, ".pix"
    };

    private static readonly char[] Separators = { '/', '\\' };

    /// <summary>Creates the directory if needed and hides it.</summary>
    public static void EnsureHiddenDirectory(string directoryPath)
    {
        Directory.CreateDirectory(directoryPath);
        MarkHidden(directoryPath);
    }

    /// <summary>
    /// Best effort: sets the Hidden attribute on a file or folder on Windows and macOS. On Linux
    /// only a leading dot hides, and the internal folders are already dot-named, so nothing is
    /// renamed here.
    /// </summary>
    public static void MarkHidden(string path)
    {
        if (string.IsNullOrEmpty(path) || !(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()))
            return;

        try
        {
            var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.Hidden))
                return;
            info.Attributes |= FileAttributes.Hidden;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// True when a folder segment of <paramref name="path"/> below <paramref name="rootDirectory"/>
    /// is an internal folder. A path outside the root is checked over its whole length.
    /// </summary>
    public static bool IsInInternalFolder(string path, string rootDirectory)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        var relative = path;
        if (!string.IsNullOrEmpty(rootDirectory))
        {
            var root = rootDirectory.TrimEnd(Separators);
            if (path.Length > root.Length
                && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && Array.IndexOf(Separators, path[root.Length]) >= 0)
            {
                relative = path[(root.Length + 1)..];
            }
        }

        var segments = relative.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        // The last segment is the file itself.
        for (var i = 0; i < segments.Length - 1; i++)
        {
            if (InternalFolderNames.Contains(segments[i]))
                return true;
        }
        return false;
    }

    /// <summary>Where the small thumbnail of <paramref name="mediaPath"/> lives, existing or not.</summary>
    public static string GetThumbnailPath(string mediaPath)
        => BuildThumbnailPath(mediaPath, string.Empty);

    /// <summary>
    /// Where the large (preview) thumbnail of <paramref name="mediaPath"/> lives, existing or not;
    /// for MediaThumbnailGenerator, so it writes where GetExistingLargeThumbnailPath looks.
    /// </summary>
    public static string GetLargeThumbnailPath(string mediaPath)
        => BuildThumbnailPath(mediaPath, LargeThumbnailSuffix);

    /// <summary>The small thumbnail's path when that file exists; it does not check freshness.</summary>
    public static string? GetExistingThumbnailPath(string mediaPath)
        => ExistingOrNull(mediaPath, GetThumbnailPath);

    /// <summary>The large thumbnail's path when that file exists; it does not check freshness.</summary>
    public static string? GetExistingLargeThumbnailPath(string mediaPath)
        => ExistingOrNull(mediaPath, GetLargeThumbnailPath);

    private static string BuildThumbnailPath(string mediaPath, string suffix)
    {
        var directory = Path.GetDirectoryName(mediaPath) ?? string.Empty;
        return Path.Combine(directory, ThumbnailFolderName, Path.GetFileName(mediaPath) + suffix + ThumbnailExtension);
    }

    private static string? ExistingOrNull(string mediaPath, Func<string, string> build)
    {
        if (string.IsNullOrWhiteSpace(mediaPath))
            return null;
        try
        {
            var path = build(mediaPath);
            return File.Exists(path) ? path : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
