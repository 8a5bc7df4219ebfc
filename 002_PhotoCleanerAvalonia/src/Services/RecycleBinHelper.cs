/*
 * Moves files or folders to the platform trash. Windows uses a silent, undoable SHFileOperation
 * delete, macOS uses NSFileManager's trashItemAtURL, and every other system moves items into the
 * freedesktop home trash ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash). Paths that no longer
 * exist count as already deleted.
 * DeleteMany sends all existing paths in one shell call on Windows and goes one at a time
 * elsewhere.
 */
using System.Runtime.InteropServices;

namespace PhotoCleaner.Avalonia.Services;

public static class RecycleBinHelper
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// The layout and Unicode strings must match the wide shell structure field for field, since it
    /// is passed by reference to shell32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }

    /// <summary>
    /// FO_DELETE combined with FOF_ALLOWUNDO sends items to the Recycle Bin instead of erasing
    /// them. The other flags suppress confirmation, error dialogs and progress UI.
    /// </summary>
    private const uint FO_DELETE = 3;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_SILENT = 0x0004;

    /// <summary>
    /// Moves a file or directory to the platform Trash / Recycle Bin.
    /// </summary>
    public static bool Delete(string path)
    {
        // A path that is already gone returns true, so repeated deletes succeed.
        if (!File.Exists(path) && !Directory.Exists(path))
            return true;

        if (OperatingSystem.IsMacOS()) return MacTrash(path);
        if (!OperatingSystem.IsWindows()) return LinuxTrash(path);

        // The shell expects pFrom to end with an extra null after the path's own terminator.
        return WindowsRecycle(path + "\0\0");
    }

    /// <summary>
    /// Moves multiple paths to the Trash, in one shell operation on Windows.
    /// </summary>
    public static bool DeleteMany(IReadOnlyList<string> paths)
    {
        // Missing paths are skipped, and an empty result counts as success.
        var existing = paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (existing.Count == 0)
            return true;

        // On other platforms move each path to the Trash one at a time; one failure does not stop
        // the rest.
        if (!OperatingSystem.IsWindows())
        {
            var ok = true;
            foreach (var path in existing) ok &= Delete(path);
            return ok;
        }

        // pFrom is a double-null-terminated list of paths.
        return WindowsRecycle(string.Concat(existing.Select(p => p + "\0")) + "\0");
    }

    /// <summary>
    /// Success requires a zero return code and no aborted operations.
    /// </summary>
    private static bool WindowsRecycle(string pFrom)
    {
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = pFrom,
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT)
        };
        var rc = SHFileOperation(ref op);
        return rc == 0 && !op.fAnyOperationsAborted;
    }

    // Moves the item to the Trash through NSFileManager (Foundation).
    private static bool MacTrash(string path)
    {
        try
        {
            using var pool = new MacObjC.AutoreleasePool();
            IntPtr fm = MacObjC.Send(MacObjC.Class("NSFileManager"), MacObjC.Sel("defaultManager"));
            IntPtr url = MacObjC.Send(MacObjC.Class("NSURL"), MacObjC.Sel("fileURLWithPath:"),
                MacObjC.NSString(path));
            if (fm == IntPtr.Zero || url == IntPtr.Zero) return false;
            // Zero is passed for the resulting-URL and error out-parameters, so only the returned
            // BOOL is used.
            return MacObjC.SendBool3(fm, MacObjC.Sel("trashItemAtURL:resultingItemURL:error:"),
                url, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            return false;
        }
    }

    // Follows the freedesktop.org trash layout: files/ plus info/ .trashinfo entries.
    private static bool LinuxTrash(string path)
    {
        try
        {
            // The home trash is $XDG_DATA_HOME/Trash, or ~/.local/share/Trash when it is unset:
            // .NET's LocalApplicationData on Linux.
            var dataHome = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            var trash = Path.Combine(dataHome, "Trash", "files");
            var info = Path.Combine(dataHome, "Trash", "info");
            Directory.CreateDirectory(trash);
            Directory.CreateDirectory(info);

            // A trailing separator is trimmed so a folder path yields its own name rather than an
            // empty one.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            var dest = Path.Combine(trash, name);
            var infoName = name + ".trashinfo";
            // Collisions get numbered suffixes starting at 2. If photo.jpg is already in the
            // trash, the item becomes photo.jpg.2 with photo.jpg.2.trashinfo.
            for (int i = 2; File.Exists(dest) || Directory.Exists(dest); i++)
            {
                dest = Path.Combine(trash, $"{name}.{i}");
                infoName = $"{name}.{i}.trashinfo";
            }

            if (Directory.Exists(path))
                Directory.Move(path, dest);
            else
                File.Move(path, dest);

            // The info entry is written after the move, with the escaped original full path and
            // the local deletion time; an exception here returns false even though the item has
            // already moved.
            File.WriteAllText(Path.Combine(info, infoName),
                $"[Trash Info]\nPath={string.Join("/", Path.GetFullPath(path).Split('/').Select(Uri.EscapeDataString))}\n" +
                $"DeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
            return true;
        }
        catch
        {
            return false;
        }
    }
}
