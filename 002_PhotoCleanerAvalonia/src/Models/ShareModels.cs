/*
 * The share page's badge styles and its rendered QR card (preview bitmap, size and PNG bytes).
 */
using Avalonia.Media.Imaging;

namespace PhotoCleaner.Avalonia.Models;

/// <summary>How a share tile's badge is filled: BadgeColor, or one of two fixed gradients.</summary>
public enum ShareBadgeStyle
{
    Solid,
    InstagramGradient,
    BrandGradient,
}

public sealed record ShareQrImage(Bitmap Preview, int Width, int Height, byte[] PngBytes);
