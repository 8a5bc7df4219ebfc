/*
 * Data files used to end in ".pcdata" and now end in ".pxf". EnsurePxfPath takes the new path and,
 * when only the old file exists beside it, renames that file first; either way it returns the
 * ".pxf" path. A failed rename is ignored, so the caller then sees no file at that path.
 */
namespace PhotoCleaner.Core.Helpers;

public static class PxfFileMigration
{
    private const string LegacyExtension = ".pcdata";

    public static string EnsurePxfPath(string pxfPath)
    {
        try
        {
            var legacyPath = Path.ChangeExtension(pxfPath, LegacyExtension);
            if (!File.Exists(pxfPath) && File.Exists(legacyPath))
                File.Move(legacyPath, pxfPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return pxfPath;
    }
}
