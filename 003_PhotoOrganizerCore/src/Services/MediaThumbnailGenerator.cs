/*
 * Creates the JPEG thumbnails kept in the hidden .thumbs folder next to each media file: a small
 * one and a large preview, at the paths InternalFolderHelper.GetThumbnailPath and
 * GetLargeThumbnailPath give (".thumbs/<file name>.jpg" and ".thumbs/<file name>_large.jpg"). A
 * cached file is reused while it is at least as new as the media file. Images are decoded with
 * SkiaSharp at the smallest codec scale that still covers the target size, RAW files through
 * their embedded JPEG preview, and videos (plus anything Skia cannot read) through the Windows
 * shell thumbnail handler, so off Windows videos get no thumbnail. EXIF orientation is applied
 * while scaling. Output is written to a temporary file and moved into place; concurrent requests
 * for the same thumbnail share one generation.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using SkiaSharp;

namespace PhotoOrganizer.Core.Services;

public sealed class MediaThumbnailGenerator : IMediaThumbnailGenerator
{
    private const int SmallMaxSize = 320;
    private const int LargeMaxSize = 1600;
    private const int JpegQuality = 85;

    private readonly ILogger<MediaThumbnailGenerator>? _logger;
    /// <summary>Generations in progress, keyed by thumbnail path.</summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    public MediaThumbnailGenerator(ILogger<MediaThumbnailGenerator>? logger)
    {
        _logger = logger;
    }

    public Task<string?> EnsureThumbnailAsync(string mediaPath, CancellationToken cancellationToken = default)
        => EnsureAsync(mediaPath, InternalFolderHelper.GetThumbnailPath(mediaPath), SmallMaxSize, cancellationToken);

    public Task<string?> EnsureLargeThumbnailAsync(string mediaPath, CancellationToken cancellationToken = default)
        => EnsureAsync(mediaPath, InternalFolderHelper.GetLargeThumbnailPath(mediaPath), LargeMaxSize, cancellationToken);

    private async Task<string?> EnsureAsync(string mediaPath, string thumbPath, int maxSize, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(mediaPath) || !File.Exists(mediaPath)) return null;
        if (IsFresh(thumbPath, mediaPath)) return thumbPath;

        // The shared work is not tied to one caller's token; a cancelled caller just stops waiting.
        var work = _inFlight.GetOrAdd(thumbPath, key => new Lazy<Task<string?>>(() => Task.Run(() =>
        {
            try { return Generate(mediaPath, key, maxSize); }
            finally { _inFlight.TryRemove(key, out _); }
        })));
        return await work.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool IsFresh(string thumbPath, string mediaPath)
    {
        try
        {
            return File.Exists(thumbPath)
                && File.GetLastWriteTimeUtc(thumbPath) >= File.GetLastWriteTimeUtc(mediaPath);
        }
        catch
        {
            return false;
        }
    }

    private string? Generate(string mediaPath, string thumbPath, int maxSize)
    {
        try
        {
            using var bitmap = DecodeMedia(mediaPath, maxSize, out var origin);
            if (bitmap is null)
            {
                _logger?.LogDebug("No thumbnail source for {Path}", mediaPath);
                return null;
            }

            using var thumb = Render(bitmap, origin, maxSize);
            using var data = thumb.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
            if (data is null) return null;

            var directory = Path.GetDirectoryName(thumbPath);
            if (!string.IsNullOrEmpty(directory)) InternalFolderHelper.EnsureHiddenDirectory(directory);

            var tempPath = $"{thumbPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var file = File.Create(tempPath)) data.SaveTo(file);
                File.Move(tempPath, thumbPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            return thumbPath;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Thumbnail generation failed for {Path}", mediaPath);
            // Another writer may have produced it in the meantime.
            return File.Exists(thumbPath) ? thumbPath : null;
        }
    }

    /// <summary>Returns the source pixels, at least maxSize on the long side where the codec allows,
    /// and the orientation still to apply.</summary>
    private static SKBitmap? DecodeMedia(string mediaPath, int maxSize, out SKEncodedOrigin origin)
    {
        origin = SKEncodedOrigin.TopLeft;
        if (MediaTypeHelper.IsVideoFile(mediaPath))
            return FromShell(mediaPath, maxSize);

        SKBitmap? bitmap = null;
        if (MediaTypeHelper.IsRawFile(mediaPath))
        {
            var preview = RawPreviewExtractor.TryExtractLargestJpeg(mediaPath);
            if (preview is not null)
            {
                using var data = SKData.CreateCopy(preview);
                using var codec = SKCodec.Create(data);
                bitmap = Decode(codec, maxSize, out origin);
                // Embedded previews rarely carry their own orientation; the RAW's IFD0 tag does.
                if (bitmap is not null && origin == SKEncodedOrigin.TopLeft)
                    origin = ReadExifOrigin(mediaPath);
            }
        }
        else if (!MediaTypeHelper.IsImageFile(mediaPath))
        {
            return null;
        }

        if (bitmap is null)
        {
            using var codec = SKCodec.Create(mediaPath);
            bitmap = Decode(codec, maxSize, out origin);
        }

        // HEIC, AVIF and RAW formats Skia cannot read may still have a shell handler on Windows;
        // its output is already upright.
        if (bitmap is null)
        {
            origin = SKEncodedOrigin.TopLeft;
            bitmap = FromShell(mediaPath, maxSize);
        }
        return bitmap;
    }

    private static SKBitmap? Decode(SKCodec? codec, int maxSize, out SKEncodedOrigin origin)
    {
        origin = SKEncodedOrigin.TopLeft;
        if (codec is null) return null;
        origin = codec.EncodedOrigin;

        var info = codec.Info;
        var alpha = info.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul;
        var longSide = Math.Max(info.Width, info.Height);
        // JPEG decodes directly at n/8 scales; take the smallest that still covers maxSize. Other
        // codecs report their full size for every scale.
        for (var n = 1; n < 8 && longSide > maxSize; n++)
        {
            var scaled = codec.GetScaledDimensions(n / 8f);
            if (Math.Max(scaled.Width, scaled.Height) < maxSize) continue;
            if (scaled.Width == info.Width && scaled.Height == info.Height) break;
            var bitmap = SKBitmap.Decode(codec, new SKImageInfo(scaled.Width, scaled.Height, SKImageInfo.PlatformColorType, alpha));
            if (bitmap is not null) return bitmap;
            break;
        }
        return SKBitmap.Decode(codec, new SKImageInfo(info.Width, info.Height, SKImageInfo.PlatformColorType, alpha));
    }

    private static SKEncodedOrigin ReadExifOrigin(string path)
    {
        try
        {
            var ifd0 = ImageMetadataReader.ReadMetadata(path).OfType<ExifIfd0Directory>().FirstOrDefault();
            if (ifd0 is not null && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var value) && value is >= 1 and <= 8)
                return (SKEncodedOrigin)value;
        }
        catch
        {
        }
        return SKEncodedOrigin.TopLeft;
    }

    private static SKBitmap? FromShell(string path, int maxSize)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var result = ShellThumbnailProvider.TryExtractPArgb32(path, (uint)maxSize);
        if (result is not { } shell || shell.Width <= 0 || shell.Height <= 0) return null;

        // Without a reported alpha channel the alpha bytes are meaningless, so the image is opaque.
        var info = new SKImageInfo(shell.Width, shell.Height, SKColorType.Bgra8888,
            shell.Premultiplied ? SKAlphaType.Premul : SKAlphaType.Opaque);
        var bitmap = new SKBitmap(info);
        if (bitmap.RowBytes != shell.Width * 4 || shell.Pixels.Length < info.BytesSize)
        {
            bitmap.Dispose();
            return null;
        }
        Marshal.Copy(shell.Pixels, 0, bitmap.GetPixels(), info.BytesSize);
        return bitmap;
    }

    /// <summary>Scales to fit maxSize and turns the image upright in one draw; transparency is
    /// flattened onto white unless keepAlpha asks for a premultiplied RGBA result.</summary>
    public static SKBitmap Render(SKBitmap source, SKEncodedOrigin origin, int maxSize, bool keepAlpha = false)
    {
        var scale = Math.Min(1.0, (double)maxSize / Math.Max(source.Width, source.Height));
        var w = Math.Max(1, (int)Math.Round(source.Width * scale));
        var h = Math.Max(1, (int)Math.Round(source.Height * scale));
        // Origins 5-8 swap width and height.
        var swap = origin >= SKEncodedOrigin.LeftTop;
        var outW = swap ? h : w;
        var outH = swap ? w : h;

        var result = new SKBitmap(keepAlpha
            ? new SKImageInfo(outW, outH, SKColorType.Rgba8888, SKAlphaType.Premul)
            : new SKImageInfo(outW, outH, SKImageInfo.PlatformColorType, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(result);
        canvas.Clear(keepAlpha ? SKColors.Transparent : SKColors.White);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight: canvas.Translate(outW, 0); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight: canvas.Translate(outW, outH); canvas.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft: canvas.Translate(0, outH); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftTop: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.RightTop: canvas.Translate(outW, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: canvas.Translate(outW, outH); canvas.RotateDegrees(90); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.LeftBottom: canvas.Translate(0, outH); canvas.RotateDegrees(-90); break;
        }
        canvas.DrawBitmap(source, new SKRect(0, 0, w, h),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
        canvas.Flush();
        return result;
    }
}
