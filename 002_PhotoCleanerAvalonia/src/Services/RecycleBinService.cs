/*
 * IRecycleBinService over RecycleBinHelper. Unlike the helper, a path that no longer exists is not
 * a success here: the batch form returns only the paths that existed and are gone afterwards, which
 * is what callers drop from their lists.
 */
namespace PhotoCleaner.Avalonia.Services;

public sealed class RecycleBinService : IRecycleBinService
{
    public bool SendToRecycleBin(string path) => Exists(path) && RecycleBinHelper.Delete(path);

    public IReadOnlyList<string> SendToRecycleBin(IReadOnlyList<string> paths)
    {
        var existing = paths.Where(Exists).ToList();
        if (existing.Count == 0) return existing;

        RecycleBinHelper.DeleteMany(existing);

        return existing.Where(p => !Exists(p)).ToList();
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
}
