/*
 * Classifies media files by extension, with the same lists CleanProcessor and the media processor
 * use: standard photos, RAW ("pro") photos and videos. Images are standard plus RAW. Pro media,
 * the formats behind the ProMediaFormats feature, are the RAW formats. HasDecodableRasterHeader
 * checks a stream's leading bytes for JPEG, PNG, GIF, BMP, WebP, TIFF or HEIC/HEIF, so a file can
 * be judged by content rather than by name; it reads from the stream's current position and does
 * not rewind.
 */
namespace PhotoCleaner.Core.Helpers;

public static class MediaTypeHelper
{
    private static readonly HashSet<string> StandardPhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".tif", ".heic", ".heif", ".webp"
    };

    private static readonly HashSet<string> RawPhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".raw", ".cr2", ".nef", ".arw", ".dng", ".orf", ".rw2", ".pef"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".qt", ".avi", ".mkv", ".3gp", ".m4v",
        ".wmv", ".flv", ".webm", ".mpeg", ".mpg", ".mts", ".m2ts", ".ts"
    };

    /// <summary>ISO-BMFF brands of HEIF still images (HEIC and its sequence and multi-image forms).</summary>
    private static readonly string[] HeifBrands = { "heic", "heix", "heim", "heis", "hevc", "hevx", "hevm", "hevs", "mif1", "msf1" };

    public static bool IsImageFile(string? path) => HasExtension(path, StandardPhotoExtensions) || IsRawFile(path);

    public static bool IsVideoFile(string? path) => HasExtension(path, VideoExtensions);

    public static bool IsRawFile(string? path) => HasExtension(path, RawPhotoExtensions);

    public static bool IsProMediaFile(string? path) => IsRawFile(path);

    public static bool HasDecodableRasterHeader(Stream stream)
    {
        Span<byte> header = stackalloc byte[12];
        var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        header = header[..read];

        if (read >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
            return true; // JPEG
        if (read >= 8 && header[..8].SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }))
            return true; // PNG
        if (read >= 4 && header[..4].SequenceEqual("GIF8"u8))
            return true; // GIF87a / GIF89a
        if (read >= 2 && header[..2].SequenceEqual("BM"u8))
            return true; // BMP
        if (read >= 12 && header[..4].SequenceEqual("RIFF"u8) && header[8..12].SequenceEqual("WEBP"u8))
            return true; // WebP
        if (read >= 4 && (header[..4].SequenceEqual("II*\0"u8) || header[..4].SequenceEqual("MM\0*"u8)))
            return true; // TIFF
        if (read >= 12 && header[4..8].SequenceEqual("ftyp"u8))
        {
            var brand = System.Text.Encoding.ASCII.GetString(header[8..12]);
            return Array.IndexOf(HeifBrands, brand) >= 0; // HEIC / HEIF
        }
        return false;
    }

    private static bool HasExtension(string? path, HashSet<string> extensions)
        => !string.IsNullOrEmpty(path) && extensions.Contains(Path.GetExtension(path));
}
