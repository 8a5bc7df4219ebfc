namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Moves the named paths to the OS trash (Windows Recycle Bin / macOS Trash).
/// </summary>
public interface IRecycleBinService
{
    /// <summary>
    /// Move <paramref name="path"/> to the OS trash. Returns false on
    /// any failure (file not accessible, permissions, etc.) — caller decides whether
    /// to fall back to permanent delete or skip the file entirely.
    /// </summary>
    bool SendToRecycleBin(string path);

    /// <summary>
    /// Batch form of <see cref="SendToRecycleBin(string)"/>.
    /// </summary>
    IReadOnlyList<string> SendToRecycleBin(IReadOnlyList<string> paths);
}
