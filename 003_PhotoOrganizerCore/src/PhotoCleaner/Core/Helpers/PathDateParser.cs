/*
 * Reads the date a media path carries in its file name, only when it includes a time of day
 * ("IMG_20230514_101500.jpg", "2023-05-14 10.15.00.jpg"); see FileNameDateParser for the forms.
 * Folder names are not read: library files sit in YYYY/MM/DD folders, and the index repairs treat
 * a date found here as more exact than the stored one, which a midnight folder date is not. Day-only
 * names are left to FileNameDateParser.
 */
namespace PhotoCleaner.Core.Helpers;

public static class PathDateParser
{
    public static DateTime? TryExtractDate(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        var fileName = path[(path.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
        return FileNameDateParser.TryExtractDateTime(Path.GetFileNameWithoutExtension(fileName));
    }
}
