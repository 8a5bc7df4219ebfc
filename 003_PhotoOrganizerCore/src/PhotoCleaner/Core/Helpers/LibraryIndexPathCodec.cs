/*
 * Converts paths between their in-memory form and the form stored in a library's index shards.
 * A path under the library root is stored relative to it with '/' separators ("2023/05/14/a.jpg"),
 * so the index still works when the library is mounted elsewhere or opened from another OS. A path
 * outside the root stays absolute. Root matching ignores case and accepts either separator.
 */
namespace PhotoCleaner.Core.Helpers;

public static class LibraryIndexPathCodec
{
    private static readonly char[] Separators = { '/', '\\' };

    /// <summary>The stored form of <paramref name="path"/>; already-relative input is only re-separated.</summary>
    public static string ToStored(string path, string libraryRoot)
    {
        if (string.IsNullOrEmpty(path))
            return path;
        if (!IsAbsolutePortable(path))
            return path.Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrEmpty(libraryRoot))
            return path;

        var root = libraryRoot.TrimEnd(Separators);
        if (path.Length == root.Length && Same(path, root))
            return string.Empty;
        if (path.Length > root.Length
            && Array.IndexOf(Separators, path[root.Length]) >= 0
            && Same(path[..root.Length], root))
        {
            return path[(root.Length + 1)..].Replace('\\', '/').TrimStart('/');
        }
        return path;
    }

    /// <summary>The local path for a stored one: relative paths are joined to the root, absolute ones are returned as is.</summary>
    public static string ToLocal(string stored, string libraryRoot)
    {
        if (string.IsNullOrEmpty(stored))
            return string.IsNullOrEmpty(libraryRoot) ? stored : libraryRoot;
        if (IsAbsolutePortable(stored) || string.IsNullOrEmpty(libraryRoot))
            return stored;

        var relative = stored.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        return Path.Combine(libraryRoot, relative);
    }

    /// <summary>True for an absolute path in Windows ("C:\", "C:/", "\\server", "\x") or Unix ("/x") form, on any OS.</summary>
    public static bool IsAbsolutePortable(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        if (path[0] is '/' or '\\')
            return true;
        return path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':';
    }

    /// <summary>Compares two paths ignoring case and treating '/' and '\' alike.</summary>
    private static bool Same(string a, string b)
    {
        if (a.Length != b.Length)
            return false;
        for (var i = 0; i < a.Length; i++)
        {
            char x = a[i], y = b[i];
            if (x == '\\') x = '/';
            if (y == '\\') y = '/';
            if (x != y && char.ToUpperInvariant(x) != char.ToUpperInvariant(y))
                return false;
        }
        return true;
    }
}
