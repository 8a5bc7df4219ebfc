/*
 * Opens a URI with the main window's TopLevel.Launcher, and through ShellCommands when there is no
 * main window or the launcher declines.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace PhotoCleaner.Avalonia.Services;

public sealed class UriLauncher : IUriLauncher
{
    public async Task<bool> OpenAsync(Uri uri)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            try
            {
                var launched = await Dispatcher.UIThread.InvokeAsync(async () =>
                    desktop.MainWindow is { } window && await window.Launcher.LaunchUriAsync(uri));
                if (launched) return true;
            }
            catch
            {
                // fall back to the shell
            }
        }

        return ShellCommands.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
    }
}
