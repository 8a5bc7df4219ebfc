/*
 * Turns a video file's system thumbnail into an Avalonia bitmap, or returns null on any failure.
 * On macOS it asks Quick Look for a temporary PNG, loads it and deletes it. On Windows it first
 * tries premultiplied BGRA pixels from ShellThumbnailProvider; if that yields nothing usable, it
 * asks IShellItemImageFactory for an HBITMAP, which GetDIBits reads into a 32bpp top-down buffer.
 * Both Windows paths end by pinning a managed BGRA array and letting WriteableBitmap copy it at
 * four bytes per pixel. Every native resource (COM factory, HBITMAP, screen DC, GC pin) is
 * released in a finally block.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using PhotoCleaner.Core.Helpers;
using ThumbnailProviders = PhotoCleaner.Core.Helpers;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Obtains a system thumbnail for a video file (Windows shell or macOS Quick Look) and
/// hands it to Avalonia as a bitmap. The premultiplied-ARGB shell extraction lives in
/// <see cref="ThumbnailProviders.ShellThumbnailProvider"/>.
/// </summary>
public static class VideoThumbnailExtractor
{
    private const uint SIIGBF_RESIZETOFIT = 0x00000000;
    private const uint SIIGBF_THUMBNAILONLY = 0x00000008;
    private const uint DIB_RGB_COLORS = 0;

    /// <summary>
    /// Creates a shell item for the path and returns the interface named by riid; a zero HRESULT
    /// means success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
        IntPtr pbc,
        ref Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

    /// <summary>
    /// DibToBitmap calls this twice. With no bits buffer and biBitCount 0 it only fills the header;
    /// with a buffer it copies scan lines in the format the header requests. It returns 0 on
    /// failure.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(
        IntPtr hdc,
        IntPtr hbm,
        uint uStartScan,
        uint cScanLines,
        [In, Out] byte[] lpvBits,
        [In, Out] byte[] lpbmi,
        uint uUsage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    /// <summary>
    /// Returns a thumbnail bitmap for <paramref name="filePath"/>, or null if the system
    /// could not produce one (unsupported format, no codec installed, etc.).
    /// <paramref name="width"/> is the requested thumbnail width in device pixels.
    /// </summary>
    public static Bitmap? TryExtract(string filePath, int width)
    {
        // A missing file short-circuits before any platform call, on every OS.
        if (!File.Exists(filePath))
        {
            return null;
        }

        if (OperatingSystem.IsMacOS())
        {
            // macOS has no IShellItemImageFactory; Quick Look provides the thumbnail instead.
            return TryExtractViaQuickLook(filePath, width);
        }

        // Platforms other than macOS and Windows have no thumbnail source here.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Prefer the premultiplied-ARGB bits (alpha preserved); when they are unavailable,
        // fall back to the GDI extraction below.
        var pargb = ThumbnailProviders.ShellThumbnailProvider.TryExtractPArgb32(filePath, (uint)Math.Max(1, width));
        // An empty pixel array is treated like no result, so the GDI path still gets a chance.
        if (pargb is not null && pargb.Value.Pixels.Length > 0)
        {
            var fromPargb = PixelsToBitmap(pargb.Value.Width, pargb.Value.Height,
                pargb.Value.Premultiplied, pargb.Value.Pixels);
            // If wrapping the pixels throws, PixelsToBitmap returns null and the GDI path runs
            // instead.
            if (fromPargb is not null)
            {
                return fromPargb;
            }
        }

        return TryExtractViaImageFactory(filePath, width);
    }

    private static Bitmap? TryExtractViaQuickLook(string filePath, int width)
    {
        string? pngPath = null;
        try
        {
            // The async Quick Look call is waited on synchronously, so the calling thread blocks
            // until the PNG exists or the call fails.
            pngPath = QuickLookThumbnailExtractor.ExtractPngAsync(filePath, Math.Max(1, width), CancellationToken.None)
                .GetAwaiter().GetResult();
            if (pngPath is null)
            {
                return null;
            }

            // The bitmap is decoded from the temporary PNG here, before the finally block deletes
            // that file.
            return new Bitmap(pngPath);
        }
        catch
        {
            // Any failure, including a decoding error, is reported as no thumbnail.
            return null;
        }
        finally
        {
            if (pngPath is not null)
            {
                try { File.Delete(pngPath); } catch { /* best-effort cleanup of our temp PNG */ }
                // Directory.Delete without the recursive flag removes only an empty directory, so
                // this succeeds only when the PNG was the last entry in its folder; any exception
                // is swallowed.
                try { Directory.Delete(Path.GetDirectoryName(pngPath)!); } catch { /* temp-dir cleanup */ }
            }
        }
    }

    /// <summary>
    /// Wraps raw BGRA pixels (premultiplied when <paramref name="hasAlpha"/> is true) in
    /// an Avalonia <see cref="WriteableBitmap"/>; the pixels are copied into the bitmap's
    /// own buffer, so the source array may be reused afterwards.
    /// </summary>
    private static Bitmap? PixelsToBitmap(int width, int height, bool hasAlpha, byte[] bgraPixels)
    {
        // Pinning keeps the GC from moving the array while WriteableBitmap reads through the raw
        // address; the pin is released in finally whether construction succeeded or threw.
        var handle = GCHandle.Alloc(bgraPixels, GCHandleType.Pinned);
        try
        {
            // The stride assumes tightly packed rows: a 320-pixel-wide image gives 1280 bytes per
            // row, so the array must hold at least width * 4 * height bytes. Premul tells Avalonia
            // the colors are already multiplied by alpha; Opaque makes it ignore the alpha byte.
            return new WriteableBitmap(
                PixelFormat.Bgra8888,
                hasAlpha ? AlphaFormat.Premul : AlphaFormat.Opaque,
                handle.AddrOfPinnedObject(),
                new PixelSize(width, height),
                new global::Avalonia.Vector(96, 96),
                width * 4);
        }
        catch
        {
            return null;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Extracts a thumbnail through IShellItemImageFactory. SIIGBF_THUMBNAILONLY asks
    /// for a real thumbnail and never a fallback icon.
    /// </summary>
    private static Bitmap? TryExtractViaImageFactory(string filePath, int width)
    {
        // A null factory returns before the try, so ReleaseComObject only ever runs on a real COM
        // object.
        var factory = CreateImageFactory(filePath);
        if (factory is null)
        {
            return null;
        }

        try
        {
            // The requested box is square (width by width), so the width argument bounds both
            // dimensions.
            var size = new ShellSize(width, width);
            // GetImage returns an HRESULT; any nonzero value or a null handle counts as failure.
            if (factory.GetImage(size, SIIGBF_THUMBNAILONLY, out IntPtr hBitmap) != 0 ||
                hBitmap == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return DibToBitmap(hBitmap);
            }
            finally
            {
                // Once GetImage succeeds, the HBITMAP belongs to this method, so it is deleted
                // after DibToBitmap returns or throws.
                DeleteObject(hBitmap);
            }
        }
        catch
        {
            // COM and marshalling exceptions are reported as no thumbnail.
            return null;
        }
        finally
        {
            Marshal.ReleaseComObject(factory);
        }
    }

    /// <summary>
    /// The interface ID passed to SHCreateItemFromParsingName, so that it returns the image factory
    /// interface directly.
    /// </summary>
    private static readonly Guid ImageFactoryGuid = new("bcc18b79-ba16-442f-80c4-8a59c30c463f");

    private static IShellItemImageFactory? CreateImageFactory(string filePath)
    {
        // Copied into a local because a static readonly field cannot be passed by ref.
        var iid = ImageFactoryGuid;
        var hr = SHCreateItemFromParsingName(filePath, IntPtr.Zero, ref iid, out var raw);
        if (hr != 0 || raw is null)
        {
            return null;
        }

        // The as cast yields null when the returned object does not expose IShellItemImageFactory.
        return raw as IShellItemImageFactory;
    }

    /// <summary>
    /// Converts a Windows HBITMAP into an opaque, top-down Avalonia WriteableBitmap.
    /// </summary>
    private static Bitmap? DibToBitmap(IntPtr hBitmap)
    {
        // A null window gives a device context for the whole screen, which GetDIBits needs; the
        // outer finally releases it.
        var hdc = GetDC(IntPtr.Zero);
        if (hdc == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // First call negotiates the bitmap info and fills width/height.
            var bmi = new byte[40];
            SetBmiHeader(bmi, 0, 0, 0, 0);
            // biBitCount 0 with a null bits buffer makes GetDIBits fill in the header fields from
            // the HBITMAP without copying any pixels.
            if (GetDIBits(hdc, hBitmap, 0, 0, null!, bmi, DIB_RGB_COLORS) == 0)
            {
                return null;
            }

            // Offsets follow BITMAPINFOHEADER: width at byte 4, height at byte 8, bit count at
            // byte 14.
            var width = BinaryPrimitives.ReadInt32LittleEndian(bmi.AsSpan(4));
            var height = BinaryPrimitives.ReadInt32LittleEndian(bmi.AsSpan(8));
            if (width == 0 || height == 0)
            {
                return null;
            }

            // A negative height marks a top-down bitmap; only the magnitude is used for sizing.
            var absHeight = Math.Abs(height);
            var bitCount = BinaryPrimitives.ReadInt16LittleEndian(bmi.AsSpan(14));

            byte[] pixels;
            switch (bitCount)
            {
                case 24:
                case 32:
                {
                    // Request top-down 32bpp BGRA so memory layout is row-major, alpha last.
                    SetBmiHeader(bmi, width, -absHeight, 1, 32);
                    // The buffer uses four bytes per pixel whatever the source depth: a 24bpp
                    // 160x90 bitmap is read as 32bpp into 160 * 4 * 90 = 57,600 bytes.
                    pixels = new byte[width * 4 * absHeight];
                    // GetDIBits returns the number of scan lines copied; 0 means failure.
                    if (GetDIBits(hdc, hBitmap, 0, (uint)absHeight, pixels, bmi, DIB_RGB_COLORS) == 0)
                    {
                        return null;
                    }
                    break;
                }
                default:
                    // Palettized formats aren't expected from the shell.
                    return null;
            }

            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                var ptr = handle.AddrOfPinnedObject();
                // With AlphaFormat.Opaque, the fourth byte of each pixel is not treated as alpha.
                return new WriteableBitmap(
                    PixelFormat.Bgra8888,
                    AlphaFormat.Opaque,
                    ptr,
                    new PixelSize(width, absHeight),
                    new global::Avalonia.Vector(96, 96),
                    width * 4);
            }
            finally
            {
                handle.Free();
            }
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, hdc);
        }
    }

    /// <summary>
    /// Fills all eleven BITMAPINFOHEADER fields of the 40-byte buffer in little-endian order.
    /// biCompression 0 is BI_RGB, and for that format the zero image size and resolution fields are
    /// allowed.
    /// </summary>
    private static void SetBmiHeader(byte[] bmi, int width, int height, short planes, short bitCount)
    {
        var span = bmi.AsSpan();
        var pos = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), 40); pos += 4; // biSize
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), width); pos += 4; // biWidth
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), height); pos += 4; // biHeight
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(pos, 2), planes); pos += 2; // biPlanes
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(pos, 2), bitCount); pos += 2; // biBitCount
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), 0); pos += 4; // biCompression
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), 0); pos += 4; // biSizeImage
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), 0); pos += 4; // biXPelsPerMeter
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), 0); pos += 4; // biYPelsPerMeter
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), 0); pos += 4; // biClrUsed
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), 0); // biClrImportant
    }
}
