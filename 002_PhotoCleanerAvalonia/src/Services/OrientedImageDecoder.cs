/*
 * Decodes a photo with Skia, scaled to fit maxSize on its long side and turned upright from the
 * orientation the codec reads (EXIF for JPEG). The result is RGBA8888 premultiplied, the layout
 * OrientedBitmapLoader wraps. Null when Skia cannot read the file.
 */
using PhotoOrganizer.Core.Services;
using SkiaSharp;

namespace PhotoCleaner.Avalonia.Services;

public static class OrientedImageDecoder
{
    public static SKBitmap? DecodeToMaxSize(string path, int maxSize)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null) return null;

        var info = codec.Info;
        // JPEG decodes directly at a reduced scale; other codecs give their full size back.
        var scaled = codec.GetScaledDimensions(Math.Min(1f, (float)maxSize / Math.Max(info.Width, info.Height)));
        using var source = SKBitmap.Decode(codec, new SKImageInfo(scaled.Width, scaled.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (source is null) return null;

        return MediaThumbnailGenerator.Render(source, codec.EncodedOrigin, maxSize, keepAlpha: true);
    }
}
