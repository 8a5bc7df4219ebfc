/*
 * Turns a byte count into short text, using the largest unit the value reaches and rounding to a
 * whole number.
 */
using System.Globalization;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Human-readable byte-size formatting shared across the desktop app, so the thresholds
/// (1024-based, whole numbers) and culture (invariant) stay the same everywhere.
/// </summary>
public static class FileSizeFormatter
{
    /// <summary>
    /// Formats <paramref name="bytes"/> as a compact B / KB / MB / GB string.
    /// 1024-based, no decimal places, invariant culture.
    /// </summary>
    public static string Format(long bytes)
    {
        // Arms are tried top down, so the first threshold reached wins: 1536 gives 1.5, printed as
        // "2 KB", while 1023 and any negative value fall through to plain bytes, as "1023 B".
        return bytes switch
        {
            >= 1024L * 1024L * 1024L => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0 * 1024.0):F0} GB"),
            >= 1024L * 1024L => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):F0} MB"),
            >= 1024L => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:F0} KB"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{bytes} B")
        };
    }
}
