/*
 * Treats a camera model string as mobile when it contains any keyword from a fixed list.
 */
using System;
using System.Linq;
using PhotoOrganizer.Core.Services;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Answers whether the camera string from <see cref="MediaMetadataReader"/>
/// names a mobile device, using the keyword list below.
/// </summary>
public static class CameraOriginHelper
{
    private static readonly string[] MobileKeywords =
    {
        "iphone", "ipad", "pixel", "galaxy", "xiaomi", "redmi", "poco", "oneplus",
        "huawei", "honor", "oppo", "vivo", "realme", "nokia", "motorola", "samsung"
    };

    public static bool IsMobileDevice(string? cameraModel)
    {
        if (string.IsNullOrWhiteSpace(cameraModel)) return false;

        // Lowercased so matching ignores case. The test is a substring match, so "Pixel 7 Pro"
        // matches "pixel"; null or blank input gives false.
        var lower = cameraModel.ToLowerInvariant();
        return MobileKeywords.Any(lower.Contains);
    }
}
