/*
 * Draws the share card with SkiaSharp: a white square with the QR section's title at the top, the
 * QR code of the download link (tagged "QR") in the middle and the link itself as its label below.
 * The QR modules come from QRCoder and are painted as squares, black on white, quiet zone
 * included. The card is encoded once as PNG; the same bytes give the on-screen preview and the
 * file the user saves. Texts are taken in the UI language of the moment of rendering.
 */
using Avalonia.Media.Imaging;
using PhotoCleaner.Avalonia.Models;
using QRCoder;
using SkiaSharp;

namespace PhotoCleaner.Avalonia.Services;

public sealed class ShareQrImageService : IShareQrImageService
{
    private const int Size = 720;
    private const int QrSize = 480;
    private const float Margin = 48;
    private const string QrSource = "QR";

    private static readonly SKColor Ink = new(0x0F, 0x0E, 0x1C);
    private static readonly SKColor Dim = new(0x6B, 0x6A, 0x7A);

    public ShareQrImage? Render()
    {
        var link = ShareChannels.DownloadLink(QrSource);

        var info = new SKImageInfo(Size, Size, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info);
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);

        using var inkPaint = new SKPaint { Color = Ink, IsAntialias = true };
        using var dimPaint = new SKPaint { Color = Dim, IsAntialias = true };

        // Title.
        using var titleFont = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 34);
        DrawCentered(canvas, LocalizationManager.Instance.ShareQrT, 84, titleFont, inkPaint);

        // QR code, centred under the title.
        float qrTop = 118;
        DrawQr(canvas, link, (Size - QrSize) / 2f, qrTop, QrSize, inkPaint);

        // Its label: the link without the scheme.
        var label = link.Replace("https://", string.Empty).Replace("http://", string.Empty);
        using var labelFont = new SKFont(SKTypeface.Default, 22);
        DrawCentered(canvas, label, qrTop + QrSize + 62, labelFont, dimPaint);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        var png = data.ToArray();
        using var stream = new MemoryStream(png);
        return new ShareQrImage(new Bitmap(stream), Size, Size, png);
    }

    /// <summary>Paints each dark module as a square; the matrix includes the quiet zone.</summary>
    private static void DrawQr(SKCanvas canvas, string payload, float left, float top, float side, SKPaint paint)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var matrix = data.ModuleMatrix;
        // Whole-pixel modules keep the code crisp; the rest of the side is split around it.
        int module = (int)(side / matrix.Count);
        left += (side - module * matrix.Count) / 2f;
        top += (side - module * matrix.Count) / 2f;

        using var modulePaint = new SKPaint { Color = paint.Color, IsAntialias = false };
        for (int y = 0; y < matrix.Count; y++)
        {
            var row = matrix[y];
            for (int x = 0; x < row.Length; x++)
            {
                if (row[x])
                    canvas.DrawRect(left + x * module, top + y * module, module, module, modulePaint);
            }
        }
    }

    /// <summary>Draws one line centred on the card, shrunk to fit between the margins.</summary>
    private static void DrawCentered(SKCanvas canvas, string text, float baseline, SKFont font, SKPaint paint)
    {
        float maxWidth = Size - 2 * Margin;
        float width = font.MeasureText(text, paint);
        if (width > maxWidth)
            font.Size *= maxWidth / width;
        canvas.DrawText(text, Size / 2f, baseline, SKTextAlign.Center, font, paint);
    }
}
