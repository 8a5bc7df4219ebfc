/*
 * Writes text or an image file to the system clipboard and reports success as a bool instead of
 * throwing.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Avalonia's clipboard is reached through the owning window
/// (<c>TopLevel.Clipboard</c>), so text writes go through the app's main window.
/// </summary>
public class ClipboardService : IClipboardService
{
    private readonly ILogger<ClipboardService> _logger;

    public ClipboardService(ILogger<ClipboardService> logger)
    {
        _logger = logger;
    }

    public async Task<bool> TrySetTextAsync(string text)
    {
        try
        {
            // The clipboard is taken from the main window of a classic desktop lifetime. With any
            // other lifetime, or before a main window exists, false is returned and nothing is
            // written.
            var clipboard = (Application.Current?.ApplicationLifetime
                as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
            if (clipboard is null) return false;
            await clipboard.SetTextAsync(text);
            return true;
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and reported as false, so callers only need to check
            // the bool.
            _logger.LogWarning(ex, "Failed to write to the clipboard");
            return false;
        }
    }

    public async Task<bool> TrySetImageFileAsync(string filePath)
    {
        try
        {
            // The file read and decode run on the thread pool. The bitmap and stream are disposed
            // when the lambda returns, after the platform helper has been called.
            return await Task.Run(() =>
            {
                // The bitmap is decoded from a stream this method owns and disposes.
                using var fileStream = System.IO.File.OpenRead(filePath);
                using var bitmap = new Bitmap(fileStream);
                // macOS goes to the macOS helper and every other platform to the Win32 helper;
                // that helper's result is returned.
                if (OperatingSystem.IsMacOS())
                    return MacClipboardImage.TrySetBitmap(bitmap, _logger);
                return Win32ClipboardImage.TrySetBitmap(bitmap, _logger);
            });
        }
        catch (Exception ex)
        {
            // A missing or unreadable file, or one that cannot be decoded, ends here as false.
            _logger.LogWarning(ex, "Failed to write the image file to the clipboard");
            return false;
        }
    }
}
