/*
 * Copies a Bgra8888 Avalonia bitmap to the Windows clipboard as CF_DIBV5. The pixels are first
 * read into a pinned managed array. A movable global memory block is then filled with a 124-byte
 * BITMAPV5HEADER followed directly by the pixel rows, and the block is handed to the clipboard.
 * Until SetClipboardData succeeds, every failure path frees the block; after that the clipboard
 * owns it. Failures return false, some with a logged warning.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Puts an image on the Win32 clipboard with its alpha channel intact. CF_DIBV5
/// (BITMAPV5HEADER) is the standard "transparent image" format, so a cut-out keeps
/// its transparency when pasted into other applications.
/// </summary>
internal static class Win32ClipboardImage
{
    private const uint CF_DIBV5 = 17;
    /// <summary>
    /// A movable block has no fixed address and must be locked to get a pointer, which TrySetBitmap
    /// does before writing.
    /// </summary>
    private const uint GMEM_MOVEABLE = 0x0002;
    /// <summary>
    /// Zeroed memory leaves every header field that WriteHeader does not set at zero.
    /// </summary>
    private const uint GMEM_ZEROINIT = 0x0040;
    private const int BI_BITFIELDS = 3;
    private const int LCS_sRGB = 0x73524742; // 'sRGB'
    private const int BitmapV5HeaderSize = 124; // sizeof(BITMAPV5HEADER)

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);

    public static bool TrySetBitmap(Bitmap bitmap, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // Only Bgra8888 is accepted because the bytes are copied as-is and the header's channel
        // masks assume B, G, R, A byte order.
        if (bitmap.Format != PixelFormat.Bgra8888)
        {
            logger.LogWarning("Clipboard copy skipped: unsupported pixel format {Format}", bitmap.Format);
            return false;
        }

        int width = bitmap.PixelSize.Width;
        int height = bitmap.PixelSize.Height;
        // checked makes an oversized bitmap throw OverflowException instead of wrapping; the check
        // sits outside any try, so the exception reaches the caller. For example, 1920x1080 needs
        // 8,294,400 bytes.
        int pixelBytes = checked(width * height * 4);

        // BGRA, top-down. BITFIELDS masks pin the channel order explicitly so
        // no consumer has to assume it from the header alpha mask alone.
        var pixels = new byte[pixelBytes];
        var pixelHandle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            // Rows are copied top to bottom with a stride of width * 4, which matches the negative
            // height written into the header.
            bitmap.CopyPixels(new PixelRect(0, 0, width, height), pixelHandle.AddrOfPinnedObject(), pixelBytes, width * 4);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to read the bitmap pixels for the clipboard");
            return false;
        }
        finally
        {
            pixelHandle.Free();
        }

        // The block holds the header and pixels back to back: 124 + 8,294,400 bytes for the
        // 1920x1080 example.
        IntPtr hMem = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)checked(BitmapV5HeaderSize + pixelBytes));
        if (hMem == IntPtr.Zero)
        {
            return false;
        }

        IntPtr locked = GlobalLock(hMem);
        if (locked == IntPtr.Zero)
        {
            // The clipboard does not own the block yet, so it is freed here.
            GlobalFree(hMem);
            return false;
        }

        try
        {
            var header = new byte[BitmapV5HeaderSize];
            WriteHeader(header, width, height, pixelBytes);
            Marshal.Copy(header, 0, locked, BitmapV5HeaderSize);
            Marshal.Copy(pixels, 0, IntPtr.Add(locked, BitmapV5HeaderSize), pixelBytes);
        }
        finally
        {
            // The block is unlocked before its handle is passed on.
            GlobalUnlock(hMem);
        }

        // A null owner ties the open clipboard to the current task rather than to a window.
        if (!OpenClipboard(IntPtr.Zero))
        {
            GlobalFree(hMem);
            return false;
        }

        try
        {
            // If EmptyClipboard fails, SetClipboardData is not called; either failure leaves the
            // block for this method to free.
            if (!EmptyClipboard() || SetClipboardData(CF_DIBV5, hMem) == IntPtr.Zero)
            {
                GlobalFree(hMem);
                return false;
            }

            // hMem is owned by the clipboard now - it must not be freed afterwards.
            return true;
        }
        finally
        {
            // Once opened, the clipboard is closed on every path so other applications can use it
            // again.
            CloseClipboard();
        }
    }

    /// <summary>
    /// Fields go at their BITMAPV5HEADER offsets; bytes 24 to 39 and 60 onward stay zero from array
    /// creation. The masks describe one little-endian 32-bit pixel, so blue is the low byte,
    /// matching the BGRA layout.
    /// </summary>
    private static void WriteHeader(byte[] header, int width, int height, int pixelBytes)
    {
        Span<byte> target = header;

        Write(target, 0, BitmapV5HeaderSize);   // bV5Size
        Write(target, 4, width);                // bV5Width
        Write(target, 8, -height);              // bV5Height - negative = top-down rows
        Write(target, 12, (short)1);            // bV5Planes
        Write(target, 14, (short)32);           // bV5BitCount
        Write(target, 16, BI_BITFIELDS);        // bV5Compression
        Write(target, 20, pixelBytes);          // bV5SizeImage
        Write(target, 40, unchecked((int)0x00FF0000)); // bV5RedMask
        Write(target, 44, unchecked((int)0x0000FF00)); // bV5GreenMask
        Write(target, 48, unchecked((int)0x000000FF)); // bV5BlueMask
        Write(target, 52, unchecked((int)0xFF000000)); // bV5AlphaMask
        Write(target, 56, LCS_sRGB);            // bV5CSType
    }

    /// <summary>
    /// BitConverter writes in machine byte order, which is little-endian on Windows, as the header
    /// expects. The bool result is ignored because every offset used leaves room in the 124-byte
    /// header.
    /// </summary>
    private static void Write(Span<byte> target, int offset, int value) =>
        BitConverter.TryWriteBytes(target.Slice(offset), value);

    private static void Write(Span<byte> target, int offset, short value) =>
        BitConverter.TryWriteBytes(target.Slice(offset), value);
}
