/*
 * Names the month level of the library layout YYYY/MM/DD: the current name is the two-digit month
 * ("05"). Older versions wrote other names, which are still read: an unpadded number ("5"), a
 * month name in French or English, full or abbreviated, with or without accents ("Mai", "May",
 * "févr", "Fevrier"), or a number followed by such a name ("05 - Mai", "05-mai", "05_May",
 * "05. Mai"). A number with a name that names another month, or with any other text, is not a
 * month folder. MigrateLegacyMonthFolder renames legacy folders of one year to the current name,
 * merging into an existing one, and NormalizeMonthSegmentsInPath rewrites stored paths to match.
 */
using System.Globalization;
using System.Text;

namespace PhotoCleaner.Core.Helpers;

public static class MonthFolderHelper
{
    /// <summary>Month names by month number (index 0 is January); each is matched whole.</summary>
    private static readonly string[][] MonthNames =
    {
        new[] { "janvier", "janv", "january", "jan" },
        new[] { "fevrier", "fevr", "fev", "february", "feb" },
        new[] { "mars", "march", "mar" },
        new[] { "avril", "avr", "april", "apr" },
        new[] { "mai", "may" },
        new[] { "juin", "june", "jun" },
        new[] { "juillet", "juil", "july", "jul" },
        new[] { "aout", "august", "aug" },
        new[] { "septembre", "sept", "september", "sep" },
        new[] { "octobre", "oct", "october" },
        new[] { "novembre", "nov", "november" },
        new[] { "decembre", "dec", "december" },
    };

    private static readonly char[] Separators = { '/', '\\' };

    /// <summary>The current month folder name: "01" to "12".</summary>
    public static string MonthFolderName(DateTime date) => MonthFolderName(date.Month);

    private static string MonthFolderName(int month) => month.ToString("00", CultureInfo.InvariantCulture);

    /// <summary>Parses a current or legacy month folder name into 1-12.</summary>
    public static bool TryParseMonthNumber(string? folderName, out int month)
    {
        month = 0;
        var name = folderName?.Trim();
        if (string.IsNullOrEmpty(name))
            return false;

        var digits = 0;
        while (digits < name.Length && digits < 3 && char.IsAsciiDigit(name[digits]))
            digits++;

        if (digits == 0)
            return TryParseMonthName(name, out month);
        if (digits > 2)
            return false;

        var number = int.Parse(name.AsSpan(0, digits), CultureInfo.InvariantCulture);
        if (number is < 1 or > 12)
            return false;

        if (digits < name.Length)
        {
            // "05 - Mai": separators, then a name that must name the same month.
            var rest = name[digits..].TrimStart(' ', '-', '_', '.', ',');
            if (rest.Length == name.Length - digits || !TryParseMonthName(rest, out var named) || named != number)
                return false;
        }

        month = number;
        return true;
    }

    /// <summary>
    /// Moves every legacy-named folder of <paramref name="month"/> in <paramref name="yearDirectory"/>
    /// to the current name, merging into that folder when it already exists. Returns the folder
    /// pairs that were moved or merged as full paths; a folder that fails is skipped.
    /// </summary>
    public static IReadOnlyList<(string From, string To)> MigrateLegacyMonthFolder(string yearDirectory, int month)
    {
        var moved = new List<(string From, string To)>();
        if (month is < 1 or > 12 || !Directory.Exists(yearDirectory))
            return moved;

        var target = Path.Combine(yearDirectory, MonthFolderName(month));
        List<string> legacy;
        try
        {
            legacy = Directory.EnumerateDirectories(yearDirectory)
                .Where(dir =>
                {
                    var name = Path.GetFileName(dir);
                    return !string.Equals(name, MonthFolderName(month), StringComparison.OrdinalIgnoreCase)
                           && TryParseMonthNumber(name, out var m) && m == month;
                })
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return moved;
        }

        foreach (var source in legacy)
        {
            try
            {
                if (Directory.Exists(target))
                    MergeDirectory(source, target);
                else
                    Directory.Move(source, target);
                moved.Add((source, target));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Left for a later run; nothing was lost, at worst part of it was merged.
            }
        }
        return moved;
    }

    /// <summary>
    /// Replaces a legacy month segment that follows a year segment (19xx or 20xx) with the current
    /// month name, keeping the path's separators. Other paths come back unchanged.
    /// </summary>
    public static string NormalizeMonthSegmentsInPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;

        var builder = new StringBuilder(path.Length);
        var previousWasYear = false;
        var start = 0;
        while (start <= path.Length)
        {
            var end = path.IndexOfAny(Separators, start);
            if (end < 0) end = path.Length;
            var segment = path[start..end];

            var replaced = segment;
            if (previousWasYear && TryParseMonthNumber(segment, out var month))
                replaced = MonthFolderName(month);
            builder.Append(replaced);
            if (end < path.Length) builder.Append(path[end]);

            previousWasYear = segment.Length == 4 && int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out var year)
                              && year is >= 1900 and < 2100;
            start = end + 1;
        }
        return builder.ToString();
    }

    private static bool TryParseMonthName(string text, out int month)
    {
        month = 0;
        var key = RemoveAccents(text.Trim().TrimEnd('.')).ToLowerInvariant();
        for (var i = 0; i < MonthNames.Length; i++)
        {
            if (Array.IndexOf(MonthNames[i], key) >= 0)
            {
                month = i + 1;
                return true;
            }
        }
        return false;
    }

    private static string RemoveAccents(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Moves the source's content into the target. A file already in the target with the same
    /// bytes makes the source copy redundant, so it is deleted; a different file keeps both, the
    /// moved one under a " (n)" name. The emptied source folder is then removed.
    /// </summary>
    private static void MergeDirectory(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source).ToList())
        {
            var destination = Path.Combine(target, Path.GetFileName(file));
            if (!File.Exists(destination) && !Directory.Exists(destination))
                File.Move(file, destination);
            else if (File.Exists(destination) && SameContent(file, destination))
                File.Delete(file);
            else
                File.Move(file, FreeName(destination));
        }

        foreach (var directory in Directory.EnumerateDirectories(source).ToList())
        {
            var destination = Path.Combine(target, Path.GetFileName(directory));
            if (Directory.Exists(destination))
                MergeDirectory(directory, destination);
            else
                Directory.Move(directory, File.Exists(destination) ? FreeName(destination) : destination);
        }

        Directory.Delete(source);
    }

    private static string FreeName(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }

    private static bool SameContent(string first, string second)
    {
        var a = new FileInfo(first);
        var b = new FileInfo(second);
        if (a.Length != b.Length)
            return false;

        using var streamA = a.OpenRead();
        using var streamB = b.OpenRead();
        var bufferA = new byte[81920];
        var bufferB = new byte[81920];
        int read;
        while ((read = streamA.ReadAtLeast(bufferA, bufferA.Length, throwOnEndOfStream: false)) > 0)
        {
            streamB.ReadExactly(bufferB, 0, read);
            if (!bufferA.AsSpan(0, read).SequenceEqual(bufferB.AsSpan(0, read)))
                return false;
        }
        return true;
    }
}
