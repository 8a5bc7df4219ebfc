/*
 * Declares the share-card renderer and a COM interop interface to the shell's item image factory,
 * bound by its interface GUID through the InteropServices attributes.
 */
using System.Runtime.InteropServices;
using PhotoCleaner.Avalonia.Models;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>Renders the mobile-share page into an image.</summary>
public interface IShareQrImageService
{
    /// <summary>The share page as a square card — stat tiles, progress bar, status pill and
    /// the real QR with its label — or null when it can't be laid out.</summary>
    ShareQrImage? Render();
}

/// <summary>
/// The shell's item image factory, used to fetch thumbnails.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
 Guid("bcc18b79-ba16-442f-80c4-8a59c30c463f")]
internal interface IShellItemImageFactory
{
    /// <summary>
    /// PreserveSig keeps the raw int status as the return value, and the bitmap handle arrives
    /// through phbm.
    /// </summary>
    [PreserveSig]
    int GetImage(ShellSize size, uint flags, out IntPtr phbm);
}
