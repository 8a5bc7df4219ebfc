/*
 * Reads width, height, capture date, camera model and duration from a media file, using
 * MetadataExtractor for photos and TagLib for videos. For photos, dimensions are taken from the
 * first source that supplies them: EXIF sub-IFD, then IFD0, then HEIF properties, and finally a
 * SkiaSharp decode of the image header. Every read swallows its exceptions, so a fault leaves the
 * affected fields null and the caller always gets a possibly partial object rather than an error.
 * Videos have no fallback: whatever TagLib cannot supply stays null.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Heif;
using PhotoOrganizer.Core.Models;
using SkiaSharp;
using TagLib;

namespace PhotoOrganizer.Core.Services;

public static class MediaMetadataReader
{
    public static MediaMetadataInfo Read(string filePath, bool isVideo)
    {
        // The caller decides photo versus video; the file's content is not inspected to choose.
        return isVideo ? ReadVideo(filePath) : ReadPhoto(filePath);
    }

    private static MediaMetadataInfo ReadPhoto(string filePath)
    {
        var info = new MediaMetadataInfo();

        try
        {
            var directories = ImageMetadataReader.ReadMetadata(filePath);
            // Only the first directory of each type is read; later ones are ignored.
            var exifDir = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (exifDir != null)
            {
                info.CameraModel = exifDir.GetString(ExifDirectoryBase.TagModel);
            }

            var subIfd = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (subIfd != null)
            {
                if (subIfd.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out var w))
                    info.Width = w;
                if (subIfd.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out var h))
                    info.Height = h;

                if (subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var dt))
                    info.DateTaken = dt;
            }

            // Keyed on width alone: if the sub-IFD gave a height but no width, IFD0 values replace
            // both when IFD0 has them.
            if (info.Width is null && exifDir != null)
            {
                if (exifDir.TryGetInt32(ExifDirectoryBase.TagImageWidth, out var w))
                    info.Width = w;
                if (exifDir.TryGetInt32(ExifDirectoryBase.TagImageHeight, out var h))
                    info.Height = h;
            }

            var heifDir = directories.OfType<HeicImagePropertiesDirectory>().FirstOrDefault();
            if (heifDir != null)
            {
                // Each dimension is filled independently, and only if still null.
                if (info.Width is null && heifDir.TryGetInt32(HeicImagePropertiesDirectory.TagImageWidth, out var w))
                    info.Width = w;
                if (info.Height is null && heifDir.TryGetInt32(HeicImagePropertiesDirectory.TagImageHeight, out var h))
                    info.Height = h;
            }
        }
        catch
        {
        }

        // Also reached when metadata reading threw, so a file with broken EXIF can still get
        // dimensions from decoding.
        if (info.Width is null || info.Height is null)
        {
            var (w, h) = DecodeBounds(filePath);
            // Values already found win: EXIF width 4000 with no height plus decoded 4000x3000
            // gives 4000x3000.
            info.Width ??= w;
            info.Height ??= h;
        }

        return info;
    }

    /// <summary>
    /// Decode bitmap bounds via SkiaSharp.
    /// </summary>
    private static (int? Width, int? Height) DecodeBounds(string filePath)
    {
        try
        {
            using var stream = System.IO.File.OpenRead(filePath);
            using var codec = SKCodec.Create(stream);
            // A null codec means SkiaSharp did not recognize the format, leading to (null, null).
            if (codec != null)
            {
                return (codec.Info.Width, codec.Info.Height);
            }
        }
        catch
        {
        }

        return (null, null);
    }

    private static MediaMetadataInfo ReadVideo(string filePath)
    {
        var info = new MediaMetadataInfo();

        try
        {
            using var file = TagLib.File.Create(filePath);

            // Zero is treated as absent, so such values stay null rather than being stored as 0.
            if (file.Properties.VideoWidth > 0)
                info.Width = file.Properties.VideoWidth;

            if (file.Properties.VideoHeight > 0)
                info.Height = file.Properties.VideoHeight;

            // A zero duration likewise leaves Duration null.
            if (file.Properties.Duration > TimeSpan.Zero)
                info.Duration = file.Properties.Duration;

            // Try to get date from video metadata
            if (file.Tag?.DateTagged is DateTime date)
                info.DateTaken = date;
        }
        catch
        {
        }

        return info;
    }
}
