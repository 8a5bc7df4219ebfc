/*
 * Sets the macOS Dock icon from the bundled Assets/AppIcon.png. Does nothing off macOS, when the
 * asset is not bundled, or on any failure; a packaged app gets its icon from the bundle anyway.
 */
using Avalonia.Platform;

namespace PhotoCleaner.Avalonia.Services;

internal static class MacDockIcon
{
    private static readonly Uri IconAsset = new("avares://Selletix/Assets/AppIcon.png");

    public static void SetApplicationIcon()
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            if (!AssetLoader.Exists(IconAsset)) return;
            using var stream = AssetLoader.Open(IconAsset);
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);

            using var pool = new MacObjC.AutoreleasePool();
            IntPtr image = MacObjC.Send(MacObjC.Send(MacObjC.Class("NSImage"), MacObjC.Sel("alloc")),
                MacObjC.Sel("initWithData:"), MacObjC.NSData(bytes.ToArray()));
            if (image == IntPtr.Zero) return;
            IntPtr app = MacObjC.Send(MacObjC.Class("NSApplication"), MacObjC.Sel("sharedApplication"));
            MacObjC.Send(app, MacObjC.Sel("setApplicationIconImage:"), image);
            MacObjC.Send(image, MacObjC.Sel("release"));
        }
        catch
        {
            // cosmetic only
        }
    }
}
