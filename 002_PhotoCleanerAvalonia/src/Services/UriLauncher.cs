/*
 * Opens a URI through ShellCommands, which hands it unescaped to xdg-open, open or the Windows
 * shell (Avalonia's launcher escapes it a second time on X11).
 */
using System.Diagnostics;

namespace PhotoCleaner.Avalonia.Services;

public sealed class UriLauncher : IUriLauncher
{
    public Task<bool> OpenAsync(Uri uri) =>
        Task.FromResult(ShellCommands.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }));
}
