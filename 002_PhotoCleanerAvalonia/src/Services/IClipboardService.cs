/*
 * Puts text or an image file on the system clipboard; each call reports whether it worked.
 */
namespace PhotoCleaner.Avalonia.Services;

public interface IClipboardService
{
    Task<bool> TrySetTextAsync(string text);
    Task<bool> TrySetImageFileAsync(string filePath);
}
