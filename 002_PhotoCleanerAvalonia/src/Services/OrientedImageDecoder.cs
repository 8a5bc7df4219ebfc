/*
 * Decodes a photo with Skia, scaled to fit maxSize on its long side and turned upright from the
 * orientation the codec reads (EXIF for JPEG). The result is RGBA8888 premultiplied, the layout
 * OrientedBitmapLoader wraps. Null when Skia cannot read the file.
 */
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

        var origin = codec.EncodedOrigin;
        var scale = Math.Min(1.0, (double)maxSize / Math.Max(source.Width, source.Height));
        var w = Math.Max(1, (int)Math.Round(source.Width * scale));
        var h = Math.Max(1, (int)Math.Round(source.Height * scale));
        // Origins 5-8 swap width and height.
        var swap = origin >= SKEncodedOrigin.LeftTop;
        var outW = swap ? h : w;
        var outH = swap ? w : h;

        var result = new SKBitmap(new SKImageInfo(outW, outH, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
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
