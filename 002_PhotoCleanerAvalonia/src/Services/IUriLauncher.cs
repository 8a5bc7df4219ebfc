namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Cross-platform external-URL opener.
/// </summary>
public interface IUriLauncher
{
    /// <summary>
    /// Open <paramref name="uri"/> in the user's default browser / handler.
    /// Returns true on success, false on any failure.
    /// </summary>
    Task<bool> OpenAsync(Uri uri);
}
