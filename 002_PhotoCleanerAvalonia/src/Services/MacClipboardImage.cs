/*
 * Puts a bitmap on the macOS general pasteboard as PNG data (public.png). Returns false off macOS
 * or when the pasteboard refuses the data.
 */
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;

namespace PhotoCleaner.Avalonia.Services;

internal static class MacClipboardImage
{
    public static bool TrySetBitmap(Bitmap bitmap, ILogger logger)
    {
        if (!OperatingSystem.IsMacOS()) return false;

        try
        {
            using var png = new MemoryStream();
            bitmap.Save(png);

            using var pool = new MacObjC.AutoreleasePool();
            IntPtr pasteboard = MacObjC.Send(MacObjC.Class("NSPasteboard"), MacObjC.Sel("generalPasteboard"));
            if (pasteboard == IntPtr.Zero) return false;
            MacObjC.Send(pasteboard, MacObjC.Sel("clearContents"));
            return MacObjC.SendBool(pasteboard, MacObjC.Sel("setData:forType:"),
                MacObjC.NSData(png.ToArray()), MacObjC.NSString("public.png"));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to put the image on the macOS pasteboard");
            return false;
        }
    }
}
