/*
 * Reads a capture date from a file name as cameras, phones and apps write it. A date with a time
 * is tried first: "IMG_20230514_101500.jpg", "20230514_101500", "PXL_20230514_101500123.jpg",
 * "2023-05-14 10.15.00.jpg", "Screenshot_2023-05-14-10-15-00.png", "Screenshot 2023-05-14 at
 * 10.15.00.png" (or "à"), "20230514101500.jpg". Then a date alone: WhatsApp's
 * "IMG-20230514-WA0001.jpg", "2023-05-14.jpg", "DSC_2023_05_14.jpg". Years run from 1900 to next
 * year; impossible dates and times are skipped and the next candidate is tried. Results are
 * wall-clock (Unspecified) values.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PhotoCleaner.Core.Helpers;

public static class FileNameDateParser
{
    // Date parts share one separator ("2023-05-14", "20230514"), and so do time parts.
    private const string DatePattern = @"(?<!\d)(?<y>(?:19|20)\d{2})(?<ds>[-_.]?)(?<mo>\d{2})\k<ds>(?<d>\d{2})";

    private static readonly Regex DateTimeRegex = new(
        DatePattern + @"(?:[ _T-]|\s+(?:at|à)\s+)?(?<h>\d{2})(?<ts>[-_.:]?)(?<mi>\d{2})\k<ts>(?<s>\d{2})(?<f>\d{3})?(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex DateRegex = new(
        DatePattern + @"(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static DateTime? TryExtractDate(string? fileName)
        => TryExtractDateTime(fileName) ?? TryExtractDayOnly(fileName);

    /// <summary>Only a date with a time of day; used by PathDateParser.</summary>
    internal static DateTime? TryExtractDateTime(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return null;

        foreach (Match match in DateTimeRegex.Matches(fileName))
        {
            var millis = match.Groups["f"].Success ? Number(match, "f") : 0;
            var date = Build(match, Number(match, "h"), Number(match, "mi"), Number(match, "s"), millis);
            if (date.HasValue)
                return date;
        }
        return null;
    }

    private static DateTime? TryExtractDayOnly(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return null;

        foreach (Match match in DateRegex.Matches(fileName))
        {
            var date = Build(match, 0, 0, 0, 0);
            if (date.HasValue)
                return date;
        }
        return null;
    }

    private static int Number(Match match, string group)
        => int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);

    private static DateTime? Build(Match match, int hour, int minute, int second, int millisecond)
    {
        var year = Number(match, "y");
        var month = Number(match, "mo");
        var day = Number(match, "d");
        if (year < 1900 || year > DateTime.Now.Year + 1 || month is < 1 or > 12
            || day < 1 || day > DateTime.DaysInMonth(year, month)
            || hour > 23 || minute > 59 || second > 59)
        {
            return null;
        }
        return new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Unspecified);
    }
}
