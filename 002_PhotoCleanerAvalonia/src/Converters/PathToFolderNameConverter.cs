/*
 * Turns a path string into its last segment for display; non-strings and blank strings pass
 * through, and converting back throws.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;

namespace PhotoCleaner.Avalonia.Converters;

public sealed class PathToFolderNameConverter :
    IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
        {
            return value;
        }

        // Trimming means "C:\Photos\Trips\" yields "Trips"; "/" trims to nothing, so the path is
        // returned.
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(name) ? path : name;
    }

    public object? ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) =>
        throw new NotSupportedException();
}
