/*
 * Represents one imported file in the history feed. The constructor takes the source path,
 * destination folder, capture date and duplicate flag, and works out the file name, video flag and
 * a "year › month" destination label once. The label comes from DescribeDestination, which prefers
 * year and month folder names under the library root and falls back to the capture date.
 * LoadThumbnailAsync decodes a thumbnail on demand through a factory that can be passed in, and
 * UnloadThumbnail releases it. A shared trimmed flag keeps a decode that finishes after an unload
 * from being shown.
 */
using System;
using System.IO;
using Avalonia.Media;
using PhotoCleaner.Core.Helpers;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// One row in the import-history list-view: the source file, where the import
/// routed it, and whether it was a duplicate.
/// </summary>
public class SyncFeedItemViewModel : BaseViewModel
{
    /// <summary>
    /// Takes the file path and a thumbnail path and returns an image or null; when none is
    /// supplied, ReceivedPhotoItem.CreateThumbnail is used.
    /// </summary>
    private readonly Func<string, string, IImage?> _thumbnailFactory;

    private IImage? _thumbnail;
    /// <summary>
    /// Once UnloadThumbnail sets this, it is never cleared, so every later load on this item throws
    /// its decode away.
    /// </summary>
    private bool _isTrimmed;

    public SyncFeedItemViewModel(
        string? sourcePath,
        string? destinationFolder,
        DateTime? dateTaken,
        bool isDuplicate,
        string? libraryRoot,
        Func<string, string, IImage?>? thumbnailFactory = null)
    {
        _thumbnailFactory = thumbnailFactory
            ?? ((path, thumbPath) => ReceivedPhotoItem.CreateThumbnail(path, thumbPath));
        // A null source becomes an empty string, which LoadThumbnailAsync treats as nothing to
        // load.
        SourcePath = sourcePath ?? string.Empty;
        FileName = Path.GetFileName(SourcePath);
        IsDuplicate = isDuplicate;
        IsVideo = MediaTypeHelper.IsVideoFile(SourcePath);
        var (label, year) = DescribeDestination(destinationFolder, dateTaken, libraryRoot);
        DestLabel = label;
        Year = year;
    }

    public string SourcePath { get; }
    public string FileName { get; }
    /// <summary>"YYYY › MM" of the destination, or empty.</summary>
    public string DestLabel { get; }
    public bool HasDestLabel => DestLabel.Length > 0;
    public int? Year { get; }
    public bool IsDuplicate { get; }
    public bool IsVideo { get; }
    public string BadgeText => IsDuplicate ? Loc.SyncFeedDupe : Loc.SyncFeedSorted;

    /// <summary>Small thumbnail of the imported file, or null if it could not be
    /// loaded.</summary>
    public IImage? Thumbnail
    {
        get => _thumbnail;
        private set
        {
            if (SetProperty(ref _thumbnail, value))
            {
                OnPropertyChanged(nameof(HasThumbnail));
                OnPropertyChanged(nameof(IsPhotoIconVisible));
                OnPropertyChanged(nameof(IsVideoIconVisible));
            }
        }
    }

    /// <summary>
    /// Exactly one of thumbnail, photo icon or video icon is visible at a time: both icon flags
    /// need no thumbnail, and they split on IsVideo.
    /// </summary>
    public bool HasThumbnail => _thumbnail is not null;
    public bool IsPhotoIconVisible => !HasThumbnail && !IsVideo;
    public bool IsVideoIconVisible => !HasThumbnail && IsVideo;

    /// <summary>
    /// Loads the thumbnail off the UI thread. Disposes the decoded bitmap instead if
    /// <see cref="UnloadThumbnail"/> ran while the decode was in flight.
    /// </summary>
    public async System.Threading.Tasks.Task LoadThumbnailAsync()
    {
        if (SourcePath.Length == 0) return;
        var bmp = await System.Threading.Tasks.Task.Run(() => _thumbnailFactory(SourcePath, null!));
        // The decode may finish after UnloadThumbnail ran; its bitmap is then disposed here
        // instead of being shown.
        if (_isTrimmed)
        {
            (bmp as IDisposable)?.Dispose();
            return;
        }

        Thumbnail = bmp;
    }

    /// <summary>
    /// Drops the thumbnail and keeps a late-arriving decode from re-populating it.
    /// </summary>
    public void UnloadThumbnail()
    {
        _isTrimmed = true;
        if (_thumbnail is null) return;
        // The property is cleared first so bindings drop the image, and only then is the old
        // bitmap disposed.
        var disposable = _thumbnail as IDisposable;
        Thumbnail = null;
        disposable?.Dispose();
    }

    /// <summary>
    /// "2026 › 04" from a destination folder. Prefers the year/month segments of
    /// the folder path; otherwise falls back to the capture date.
    /// </summary>
    internal static (string label, int? year) DescribeDestination(
        string? destinationFolder,
        DateTime? dateTaken,
        string? libraryRoot)
    {
        var fromPath = TryYearFromPath(destinationFolder, libraryRoot, out var label);
        // TryYearFromPath sets a label only when it also returns a year, so the path result wins
        // whenever it parsed.
        if (fromPath is not null || label.Length > 0) return (label, fromPath);

        // Example: with no usable path and a capture date of 14 July 2023, the result is ("2023 ›
        // 07", 2023); the month is zero-padded.
        if (dateTaken is { } taken)
            return ($"{taken.Year} › {taken.Month:00}", taken.Year);

        return (string.Empty, null);
    }

    /// <summary>
    /// Reads the leading "YYYY/MM" segments under <paramref name="libraryRoot"/>,
    /// using the whole path when it isn't under the root.
    /// </summary>
    private static int? TryYearFromPath(string? destinationFolder, string? libraryRoot, out string label)
    {
        label = string.Empty;
        if (string.IsNullOrWhiteSpace(destinationFolder)) return null;

        var relative = destinationFolder;
        if (!string.IsNullOrWhiteSpace(libraryRoot))
        {
            try
            {
                var rel = Path.GetRelativePath(libraryRoot, destinationFolder);
                // A relative path starting with ".." means the folder lies outside the root, so
                // the whole path is parsed instead.
                if (!rel.StartsWith("..")) relative = rel;
            }
            catch
            {
                // Keep the original path.
            }
        }

        // Example: root "/lib" and destination "/lib/2024/05" give the segments "2024" and "05",
        // the label "2024 › 05" and the year 2024. A folder outside the root such as
        // "/other/2023/07" starts with "other", fails the year parse and returns null.
        var parts = relative.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return null;
        // Fewer than two segments, a non-numeric first segment or a year outside 1900 to 2200 all
        // leave the label empty and return null.
        if (!int.TryParse(parts[0], out var year) || year is < 1900 or > 2200) return null;

        // The second segment is used as written; it is not checked to be a month number.
        label = $"{year} › {parts[1]}"; // MM
        return year;
    }
}
