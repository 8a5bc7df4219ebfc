/*
 * Asks the operating system's registered shell thumbnail handler for an image of a file and
 * returns it as 32-bit pixels, or null with a short reason in LastFailure. A shell item is created
 * from the path and bound to its thumbnail handler, first through a bind context that requests
 * local-server activation and then without one. The handler's HBITMAP is read through GDI into a
 * top-down managed pixel array. Every COM pointer and the bitmap are released in a finally block
 * whatever the outcome.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PhotoCleaner.Core.Helpers;

/// <summary>Shell's <c>IThumbnailProvider</c> as a rung of the thumbnail waterfall (D-11 between the embedded-preview
/// and WIC legs): the handler registry is the OS's own answer to "what can this extension decode" — it
/// reaches AVIF/HEIF/JXL through their codec packs and camera RAW through Canon/Sony/Nikon WIC codecs,
/// with no managed-library surface. The rung only produces anything on machines where a handler is
/// actually registered; elsewhere it returns null and the waterfall falls through to WIC exactly as before.
/// </summary>
public static class ShellThumbnailProvider
{
    /// <summary>
    /// These IDs reach the native calls by ref; readonly fields can't be passed by ref, so Extract
    /// copies them into locals first.
    /// </summary>
    private static readonly Guid BhidThumbnailHandler = new("7B2E650A-8E20-4F4A-B09E-6597AFC72FB0");
    private static readonly Guid IidIShellItem = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");
    private static readonly Guid IidIThumbnailProvider = new("e357fccd-a995-4576-b01f-234630154e96");

    /// <summary>
    /// WtsatArgb is the alpha value GetThumbnail reports for a bitmap with an alpha channel; the
    /// other two go into the bind options.
    /// </summary>
    private const int WtsatArgb = 0x0002;
    private const int StgmRead = 0; // STGM_READ
    private const int ClsctxLocalServer = 0x4;

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so failures become
        /// LastFailure codes.
        /// </summary>
        [PreserveSig]
        int BindToHandler(nint pbc, [In] ref Guid bhid, [In] ref Guid riid, out nint ppv);
    }

    [ComImport, Guid("e357fccd-a995-4576-b01f-234630154e96"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IThumbnailProvider
    {
        [PreserveSig]
        int GetThumbnail(uint cx, out nint phbmp, out int pdwAlpha);
    }

    [ComImport, Guid("0000000e-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IBindCtx
    {
        // _VtblGap1..3 stand in for RegisterObjectBound, RevokeObjectBound and ReleaseBoundObjects
        // so SetBindOptions lands in its own vtable slot.
        [SpecialName]
        void _VtblGap1();

        [SpecialName]
        void _VtblGap2();

        [SpecialName]
        void _VtblGap3();

        [PreserveSig]
        void SetBindOptions([In] ref BindOpts3 pbindopts);
    }

    // BIND_OPTS3: cbStruct, grfFlags, grfMode (STGM_READ) — the flags/mode pair every cookbook passes.
    private struct BindOpts3
    {
        /// <summary>
        /// CbStruct must hold the size of the struct; CreateLocalServerBindCtx fills it with
        /// Marshal.SizeOf.
        /// </summary>
        public int CbStruct;
        public int GrfFlags;
        public int GrfMode;
        public int DwTickCountDeadline;
        public int DwTrackFlags;
        public int DwClassContext;
        public int Locale;
        public nint PServerInfo;
        public nint Hwnd;
    }

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, nint pbc, ref Guid riid, out nint ppv);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint h, int cBuffer, [In, Out] byte[] lpvObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    /// <summary>Why the last call produced nothing (diagnostic only — per-file, not batch-aggregated).</summary>
    internal static string? LastFailure { get; private set; }

    /// <summary>The handler's answer as premultiplied-BGRA32 pixels (what the shell hands GUI thumbnail
    /// hosts), or null with no registered handler for the path.</summary>
    public static (int Width, int Height, bool Premultiplied, byte[] Pixels)? TryExtractPArgb32(string path, uint maxSize)
    {
        LastFailure = null;
        // Non-Windows hosts, a blank path, a zero size and a missing file all return null before
        // any COM call.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path) || maxSize == 0 || !File.Exists(path))
        {
            LastFailure = "guard";
            return null;
        }

        try
        {
            return Extract(path, maxSize);
        }
        catch (Exception ex)
        {
            // Any exception from the interop path becomes a null result with its type and message
            // recorded.
            LastFailure = $"exception {ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    private static (int Width, int Height, bool Premultiplied, byte[] Pixels)? Extract(string path, uint maxSize)
    {
        var iidItem = IidIShellItem;
        // Creates the shell item without a bind context; a non-zero HRESULT or a null pointer ends
        // here, before the try block, so nothing needs releasing.
        var rc = SHCreateItemFromParsingName(path, nint.Zero, ref iidItem, out var itemPtr);
        if (rc != 0 || itemPtr == nint.Zero)
        {
            LastFailure = $"shcreate 0x{rc:X8}";
            return null;
        }

        var handlerPtr = nint.Zero;
        var hBitmap = nint.Zero;
        var bindCtx = nint.Zero;
        try
        {
            // The raw itemPtr is still released separately in the finally block.
            var item = (IShellItem)Marshal.GetObjectForIUnknown(itemPtr);
            var bhid = BhidThumbnailHandler;
            var iidProvider = IidIThumbnailProvider;

            // Out-of-proc handlers (Canon WIC's extension host especially) are most reliably reached through
            // a local-server bind context; the no-bind-ctx BindToHandler is the fallback shape. Either gap
            // here means there is no registered handler for this extension -- the waterfall's normal
            // fall-through, not an error.
            bindCtx = CreateLocalServerBindCtx();
            var bindRc = item.BindToHandler(bindCtx, ref bhid, ref iidProvider, out handlerPtr);
            // The retry without a bind context runs only when a context was created; if creation
            // failed, the first call already used none.
            if ((bindRc != 0 || handlerPtr == nint.Zero) && bindCtx != nint.Zero)
            {
                bindRc = item.BindToHandler(nint.Zero, ref bhid, ref iidProvider, out handlerPtr);
            }

            if (bindRc != 0 || handlerPtr == nint.Zero)
            {
                LastFailure = $"bind 0x{bindRc:X8}";
                return null;
            }

            // maxSize goes to the handler as cx.
            var thumbRc = ((IThumbnailProvider)Marshal.GetObjectForIUnknown(handlerPtr)).GetThumbnail(maxSize, out hBitmap, out var alpha);
            if (thumbRc != 0 || hBitmap == nint.Zero)
            {
                LastFailure = $"getthumb 0x{thumbRc:X8}";
                return null;
            }

            // Pixels are copied into a managed array here, so the bitmap can be deleted in the
            // finally block without affecting the result.
            var bits = ReadDibBits(hBitmap, out var width, out var height);
            if (bits is null)
            {
                LastFailure = "dibbits";
            }

            // Premultiplied is true only when the handler reported WtsatArgb alpha.
            return bits is null ? null : (width, height, alpha == WtsatArgb, bits);
        }
        finally
        {
            if (hBitmap != nint.Zero)
            {
                DeleteObject(hBitmap);
            }

            if (handlerPtr != nint.Zero)
            {
                Marshal.Release(handlerPtr);
            }

            if (bindCtx != nint.Zero)
            {
                Marshal.Release(bindCtx);
            }

            // itemPtr is non-zero on every path that reaches this finally block, so it is released
            // without a check.
            Marshal.Release(itemPtr);
        }
    }

    /// <summary>A minimal COM-owned bind context whose bind options force out-of-proc (local-server)
    /// activation of the thumbnail handler.</summary>
    private static nint CreateLocalServerBindCtx()
    {
        // A failed CreateBindCtx returns zero, which makes Extract bind without a context.
        if (CreateBindCtx(0, out var ctx) != 0 || ctx == null)
        {
            return nint.Zero;
        }

        try
        {
            // GrfFlags is left at 0; only the size, read mode and local-server class context are
            // set.
            var opts = new BindOpts3 { CbStruct = Marshal.SizeOf<BindOpts3>(), GrfMode = StgmRead, DwClassContext = ClsctxLocalServer };
            ctx.SetBindOptions(ref opts);
            return Marshal.GetIUnknownForObject(ctx); // caller owns and releases (AddRef'd inside)
        }
        catch
        {
            return nint.Zero;
        }
    }

    /// <summary>Top-down BGRA32 bits of the HBITMAP's section DIB (GetObject exposes a 32-bpp section's
    /// dsBm.bmBits); bottom-up DIBs are flipped into the row-major layout the rest of the
    /// pipeline decodes.</summary>
    private static byte[]? ReadDibBits(nint hBitmap, out int width, out int height)
    {
        width = height = 0;
        // Offsets below follow the 104-byte DIBSECTION with an 8-byte pointer: width at 4,
        // stride at 12, bits per pixel at 18, bits pointer at 24, signed biHeight at 40.
        var dib = new byte[104]; // sizeof(DIBSECTION)
        if (GetObject(hBitmap, dib.Length, dib) == 0)
        {
            return null;
        }

        width = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(4));
        var signedHeight = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(40));
        var widthBytes = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(12));
        var bpp = BinaryPrimitives.ReadInt16LittleEndian(dib.AsSpan(18));
        var bits = BinaryPrimitives.ReadInt64LittleEndian(dib.AsSpan(24));
        if (width <= 0 || signedHeight == 0 || bpp != 32 || bits == 0)
        {
            return null;
        }

        // A negative height marks top-down rows, so the absolute value is the row count.
        height = Math.Abs(signedHeight);
        var src = (nint)bits;
        var pixels = new byte[width * 4 * height];

        // Negative height = top-down = consecutive rows; positive = bottom-up = flip rows.
        if (widthBytes == width * 4 && signedHeight < 0)
        {
            Marshal.Copy(src, pixels, 0, pixels.Length);
            return pixels;
        }

        // Rows are copied one by one when the stride has padding or the DIB is bottom-up. Example:
        // with height 4 and positive signedHeight, output row 0 comes from source row 3, and each
        // source row starts at sourceRow × widthBytes.
        var rowBytes = width * 4;
        for (var y = 0; y < height; y++)
        {
            var sourceRow = signedHeight > 0 ? height - 1 - y : y;
            Marshal.Copy(nint.Add(src, sourceRow * widthBytes), pixels, y * rowBytes, rowBytes);
        }

        return pixels;
    }
}
