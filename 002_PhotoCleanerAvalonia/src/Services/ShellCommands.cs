/*
 * Hands files, folders and URLs to the desktop. A shell-execute request with no arguments goes to
 * xdg-open on Linux and `open` on macOS; every other request, and all of Windows, goes to
 * Process.Start. Nothing here throws: a failed launch returns false.
 */
using System.Diagnostics;

namespace PhotoCleaner.Avalonia.Services;

public static class ShellCommands
{
    public static bool Start(ProcessStartInfo startInfo)
    {
        try
        {
            if (startInfo.UseShellExecute && string.IsNullOrEmpty(startInfo.Arguments) && !OperatingSystem.IsWindows())
                return Open(startInfo.FileName);

            using var process = Process.Start(startInfo);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Shows the file in its folder: selected in Explorer or Finder, while Linux file
    /// managers get the folder opened.</summary>
    public static bool OpenContainingFolder(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                if (OperatingSystem.IsWindows())
                    return Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{filePath}\"", UseShellExecute = true });
                if (OperatingSystem.IsMacOS())
                    return Run("open", "-R", filePath);
            }

            var folder = Path.GetDirectoryName(filePath);
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                && Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch
        {
            return false;
        }
    }

    private static bool Open(string target) => Run(OperatingSystem.IsMacOS() ? "open" : "xdg-open", target);

    private static bool Run(string program, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo);
        return process is not null;
    }
}
