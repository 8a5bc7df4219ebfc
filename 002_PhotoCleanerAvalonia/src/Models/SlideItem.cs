/*
 * One slide of the slideshow: the file, whether it is a video, and how to read and toggle its
 * selection in the grid it came from.
 */
namespace PhotoCleaner.Avalonia.Models;

public sealed class SlideItem(string filePath, bool isVideo)
{
    public string FilePath { get; } = filePath;
    public bool IsVideo { get; } = isVideo;
    public Func<bool>? GetSelected { get; init; }
    public Action? ToggleSelect { get; init; }
    public bool IsSelected => GetSelected?.Invoke() == true;
}
