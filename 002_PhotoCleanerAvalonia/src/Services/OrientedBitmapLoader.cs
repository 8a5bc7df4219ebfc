/*
 * Loads Avalonia bitmaps for the large preview and for grid cells. It prefers a cached large
 * thumbnail and asks the shared generator to create one when none exists yet. If that path fails
 * at any step, it decodes the original instead: for videos it extracts a frame at 1200, and for
 * photos it tries an EXIF-oriented Skia decode and then a plain decode, both at 1400.
 */
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Services;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace PhotoCleaner.Avalonia.Services;

public static class OrientedBitmapLoader
{
    /// <summary>
    /// One generator instance, built with null, serves every call.
    /// </summary>
    private static readonly MediaThumbnailGenerator LargeThumbnailGenerator = new(null);

    /// <summary>
    /// Exceptions from the thumbnail lookup, from generation and from decoding are all swallowed so
    /// the original file is tried instead.
    /// </summary>
    public static async Task<Bitmap?> LoadLargePreviewAsync(string path, bool isVideo)
    {
        try
        {
            var existing = InternalFolderHelper.GetExistingLargeThumbnailPath(path);
            var thumb = existing
                ?? await LargeThumbnailGenerator.EnsureLargeThumbnailAsync(path).ConfigureAwait(false);
            if (thumb is not null)
            {
                try
                {
                    return new Bitmap(thumb);
                }
                catch
                {
                    // fall through to original
                }
            }
        }
        catch
        {
            // fall through to original
        }

        return isVideo ? VideoThumbnailExtractor.TryExtract(path, 1200) : DecodePhotoFallback(path);
    }

    /// <summary>
    /// Only the cached thumbnail is scaled to maxSize; the fallback paths ignore maxSize and use
    /// their fixed sizes.
    /// </summary>
    public static async Task<Bitmap?> LoadGridThumbAsync(string path, bool isVideo, int maxSize)
    {
        try
        {
            var existing = InternalFolderHelper.GetExistingLargeThumbnailPath(path);
            var thumb = existing
                ?? await LargeThumbnailGenerator.EnsureLargeThumbnailAsync(path).ConfigureAwait(false);
            if (thumb is not null)
            {
                try
                {
                    using var fs = File.OpenRead(thumb);
                    return Bitmap.DecodeToWidth(fs, maxSize, BitmapInterpolationMode.HighQuality);
                }
                catch
                {
                    // fall through to original
                }
            }
        }
        catch
        {
            // fall through to original
        }

        return isVideo ? VideoThumbnailExtractor.TryExtract(path, 1200) : DecodePhotoFallback(path);
    }

    /// <summary>
    /// Tries the oriented decode first. If it returns null or throws, a plain width-1400 decode is
    /// used without orientation. Returns null if both fail.
    /// </summary>
    private static Bitmap? DecodePhotoFallback(string path)
    {
        try
        {
            var oriented = DecodeOriented(path, 1400);
            if (oriented is not null) return oriented;
        }
        catch { /* fall through */ }

        try
        {
            using var fs = File.OpenRead(path);
            return Bitmap.DecodeToWidth(fs, 1400, BitmapInterpolationMode.HighQuality);
        }
        catch { return null; }
    }

    // Cross-platform EXIF-oriented decode to an Avalonia Bitmap.
    public static Bitmap? DecodeOriented(string path, int maxSize)
    {
        // The bitmap is built from the Skia pixel buffer read as RGBA8888 premultiplied at 96 DPI,
        // with the Skia row stride. The SKBitmap is disposed when the method returns.
        using var skBitmap = OrientedImageDecoder.DecodeToMaxSize(path, maxSize);
        if (skBitmap is null)
            return null;

        return new WriteableBitmap(
            PixelFormat.Rgba8888,
            AlphaFormat.Premul,
            skBitmap.GetPixels(),
            new PixelSize(skBitmap.Width, skBitmap.Height),
            new global::Avalonia.Vector(96, 96),
            skBitmap.RowBytes);
    }
}
