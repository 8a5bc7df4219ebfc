/*
 * Copies the user's data once from the older per-user folder into the newer one, and renames data
 * files with the old extension to the new one. MigrateIfNeeded drives the run. It always creates
 * the target folder and renames old-extension files there, then stops, writing the marker, if the
 * old folder is missing, or stops if the marker file already exists. Otherwise, when the old
 * folder holds installer files, only recognised data entries are copied; if not, everything except
 * installer entries is copied. Copies never replace existing files, each failure is only logged,
 * and a second rename pass plus the marker file end the run.
 */
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Performs a one-time migration of application data from the legacy path
/// (%LOCALAPPDATA%\Pixfolia) to the new path
/// (%LOCALAPPDATA%\rendaRen\Pixfolia).
/// </summary>
/// <remarks>
/// The migration copies user data, history, settings, and cached application data
/// while skipping Velopack installation files (Pixfolia.exe, Update.exe, packages, current).
/// A migration marker is created to prevent repeated migration on subsequent launches.
/// </remarks>
public sealed class ApplicationDataMigrationService : IApplicationDataMigrationService
{
    /// <summary>
    /// The marker sits in the new folder, and its presence alone stops later launches from copying
    /// again; its content, a UTC timestamp, is never read back.
    /// </summary>
    private const string MigrationMarkerFileName = ".migration-completed";
    /// <summary>
    /// Files with this extension are renamed to DataFileExtension, and both extensions count as
    /// data when copying from an installer folder.
    /// </summary>
    private const string LegacyDataFileExtension = ".pcdata";
    private const string DataFileExtension = ".pxf";

    /// <summary>
    /// Any of these names in the old folder's root marks it as an installer folder. The lookup
    /// ignores case, so "update.exe" matches too, and a full copy skips these files.
    /// </summary>
    private static readonly HashSet<string> VelopackInstallFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Pixfolia.exe",
        "Update.exe",
        "sq.version"
    };

    /// <summary>
    /// Either subfolder also marks an installer folder, and a full copy never copies it.
    /// </summary>
    private static readonly HashSet<string> VelopackInstallDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "current",
        "packages"
    };

    private readonly IApplicationDataPathProvider _pathProvider;
    private readonly IFileSystemService _fileSystemService;
    /// <summary>
    /// Optional: every log call goes through ?., so the service works without a logger.
    /// </summary>
    private readonly ILogger<ApplicationDataMigrationService>? _logger;

    public ApplicationDataMigrationService(
        IApplicationDataPathProvider pathProvider,
        IFileSystemService fileSystemService,
        ILogger<ApplicationDataMigrationService>? logger = null)
    {
        _pathProvider = pathProvider;
        _fileSystemService = fileSystemService;
        _logger = logger;
    }

    /// <inheritdoc />
    public void MigrateIfNeeded()
    {
        var legacyDirectory = _pathProvider.LegacyApplicationDataDirectory;
        var newDirectory = _pathProvider.ApplicationDataDirectory;
        var migrationMarker = _pathProvider.GetApplicationDataSubPath(MigrationMarkerFileName);

        // Created first so that the rename and copy steps have a destination, even on a first run
        // with no old data.
        _fileSystemService.CreateDirectory(newDirectory);
        // This first rename pass runs on every launch, also when the marker exists, so
        // old-extension files that appear in the new folder later are still renamed.
        RenameLegacyDataFiles(newDirectory);

        if (!_fileSystemService.DirectoryExists(legacyDirectory))
        {
            _logger?.LogDebug("Legacy application data directory does not exist: {LegacyDirectory}", legacyDirectory);
            // Because this check comes before the marker check, the marker is rewritten on every
            // launch while the old folder is absent.
            CreateMigrationMarker(migrationMarker);
            return;
        }

        // Once the marker exists the old folder is left as it is and nothing is copied again.
        if (_fileSystemService.FileExists(migrationMarker))
        {
            _logger?.LogDebug("Application data migration already completed: {MigrationMarker}", migrationMarker);
            return;
        }

        // An old folder with Update.exe in its root, or with a "packages" subfolder, takes the
        // selective branch; one holding only "runs" and settings JSON gets the full copy.
        var isVelopackInstall = IsVelopackInstallDirectory(legacyDirectory);

        _logger?.LogInformation(
            "Migrating application data from {LegacyDirectory} to {NewDirectory}. IsVelopackInstall: {IsInstall}",
            legacyDirectory, newDirectory, isVelopackInstall);

        if (isVelopackInstall)
        {
            // Velopack install: only copy known user data files and directories
            MigrateKnownDataEntries(legacyDirectory, newDirectory);
        }
        else
        {
            // Ancien emplacement legacy : migration complete
            MigrateAllEntries(legacyDirectory, newDirectory);
        }

        // The second pass renames the old-extension files the copy just brought over, so
        // runs\a.pcdata becomes runs\a.pxf.
        RenameLegacyDataFiles(newDirectory);
        // The marker is written even when single files failed to copy, because those failures are
        // only logged, so they are not retried on later launches.
        CreateMigrationMarker(migrationMarker);

        _logger?.LogInformation("Application data migration completed successfully");
    }

    /// <summary>
    /// Detects whether the legacy directory is a Velopack installation directory
    /// by checking for known Velopack-specific files.
    /// </summary>
    private bool IsVelopackInstallDirectory(string directory)
    {
        // File names are checked first, then folder names, and the first hit returns true.
        foreach (var fileName in VelopackInstallFileNames)
        {
            if (_fileSystemService.FileExists(Path.Combine(directory, fileName)))
            {
                _logger?.LogDebug("Detected Velopack install file: {FileName}", fileName);
                return true;
            }
        }

        foreach (var dirName in VelopackInstallDirectoryNames)
        {
            if (_fileSystemService.DirectoryExists(Path.Combine(directory, dirName)))
            {
                _logger?.LogDebug("Detected Velopack install directory: {DirectoryName}", dirName);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Copies only known user data files and directories from the Velopack install directory.
    /// Skips all Velopack installation files and unknown directories.
    /// </summary>
    private void MigrateKnownDataEntries(string sourceDirectory, string destinationDirectory)
    {
        // Copy known data files from root
        var files = _fileSystemService.GetFiles(sourceDirectory);
        foreach (var sourceFile in files)
        {
            var fileName = Path.GetFileName(sourceFile);
            // Root files are kept only by suffix: old and new data files, .json and .snapstats.
            // Anything else, the installer executables included, stays behind.
            if (IsKnownDataFile(fileName))
            {
                var destinationFile = Path.Combine(destinationDirectory, fileName);
                CopyFileIfNotExists(sourceFile, destinationFile);
            }
        }

        // Copy known data directories
        var dirs = _fileSystemService.GetDirectories(sourceDirectory);
        foreach (var sourceDir in dirs)
        {
            var dirName = Path.GetFileName(sourceDir);
            // A subfolder is kept if it is named runs, viewer or mobile, or if it has the
            // timestamp shape of 8 digits, an underscore and 6 digits.
            if (IsKnownDataDirectory(dirName) || IsTimestampDirectory(dirName))
            {
                var destinationDir = Path.Combine(destinationDirectory, dirName);
                // Matching folders are copied with everything inside, with no filtering below this
                // level.
                CopyDirectory(sourceDir, destinationDir);
            }
        }
    }

    /// <summary>
    /// Copies all files and directories from the legacy directory to the new directory,
    /// skipping only Velopack installation files.
    /// </summary>
    private void MigrateAllEntries(string sourceDirectory, string destinationDirectory)
    {
        // Copy all data files from root (skip Velopack install files)
        var files = _fileSystemService.GetFiles(sourceDirectory);
        foreach (var sourceFile in files)
        {
            var fileName = Path.GetFileName(sourceFile);
            // The lookup ignores case, so installer files are skipped whatever their casing; every
            // other root file is copied.
            if (VelopackInstallFileNames.Contains(fileName))
            {
                _logger?.LogDebug("Skipping Velopack install file during full migration: {FileName}", fileName);
                continue;
            }

            var destinationFile = Path.Combine(destinationDirectory, fileName);
            CopyFileIfNotExists(sourceFile, destinationFile);
        }

        // Copy all data directories (skip Velopack install directories)
        var dirs = _fileSystemService.GetDirectories(sourceDirectory);
        foreach (var sourceDir in dirs)
        {
            var dirName = Path.GetFileName(sourceDir);
            // A folder is skipped if its name is in either set, such as "current" or "packages";
            // every other folder is copied whole.
            if (VelopackInstallFileNames.Contains(dirName) || VelopackInstallDirectoryNames.Contains(dirName))
            {
                _logger?.LogDebug("Skipping Velopack install directory during full migration: {DirectoryName}", dirName);
                continue;
            }

            var destinationDir = Path.Combine(destinationDirectory, dirName);
            CopyDirectory(sourceDir, destinationDir);
        }
    }

    /// <summary>
    /// Renames legacy .pcdata files to .pxf. When a .pxf file already exists,
    /// the legacy file is deleted instead.
    /// </summary>
    private void RenameLegacyDataFiles(string directory)
    {
        List<string> legacy;

        try
        {
            // Enumeration recurses into all subfolders. ToList takes a snapshot first, so the
            // moves and deletes in the loop below do not disturb it.
            legacy = Directory
                .EnumerateFiles(directory, $"*{LegacyDataFileExtension}", SearchOption.AllDirectories)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any enumeration error, such as an unreadable subfolder, drops this whole pass with a
            // warning instead of failing startup.
            _logger?.LogWarning(ex, "Could not enumerate legacy data files under {Directory}", directory);
            return;
        }

        foreach (var legacyFile in legacy)
        {
            // Only the extension changes, so the file stays in its folder: runs\a.pcdata becomes
            // runs\a.pxf.
            var targetFile = Path.ChangeExtension(legacyFile, DataFileExtension);

            try
            {
                // When both files exist the new-extension file wins and the old one is deleted, so
                // an earlier rename is never overwritten.
                if (_fileSystemService.FileExists(targetFile))
                {
                    File.Delete(legacyFile);
                }
                else
                {
                    File.Move(legacyFile, targetFile);
                }
            }
            catch (Exception ex)
            {
                // Each file is handled on its own, so one locked file does not stop the rest from
                // being renamed.
                _logger?.LogWarning(ex, "Could not rename legacy data file {LegacyFile} to {Target}", legacyFile, targetFile);
            }
        }
    }

    /// <summary>
    /// A suffix match that ignores case, so "Settings.JSON" counts as data.
    /// </summary>
    private static bool IsKnownDataFile(string fileName)
    {
        // Migrate known data file types
        return fileName.EndsWith(LegacyDataFileExtension, StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(DataFileExtension, StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".snapstats", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsKnownDataDirectory(string directoryName)
    {
        // Migrate known data directories
        return directoryName.Equals("runs", StringComparison.OrdinalIgnoreCase)
            || directoryName.Equals("viewer", StringComparison.OrdinalIgnoreCase)
            || directoryName.Equals("mobile", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the shape is checked: 15 characters, 8 digits, an underscore, then 6 digits. Values are
    /// not checked, so "99999999_999999" passes, and char.IsDigit also accepts non-ASCII Unicode
    /// digits.
    /// </summary>
    private static bool IsTimestampDirectory(string directoryName)
    {
        // Check for timestamp directory format: yyyyMMdd_HHmmss
        return directoryName.Length == 15 &&
               char.IsDigit(directoryName[0]) && char.IsDigit(directoryName[1]) &&
               char.IsDigit(directoryName[2]) && char.IsDigit(directoryName[3]) &&
               char.IsDigit(directoryName[4]) && char.IsDigit(directoryName[5]) &&
               char.IsDigit(directoryName[6]) && char.IsDigit(directoryName[7]) &&
               directoryName[8] == '_' &&
               char.IsDigit(directoryName[9]) && char.IsDigit(directoryName[10]) &&
               char.IsDigit(directoryName[11]) && char.IsDigit(directoryName[12]) &&
               char.IsDigit(directoryName[13]) && char.IsDigit(directoryName[14]);
    }

    /// <summary>
    /// Recursively copies a directory and all its contents, skipping existing files.
    /// </summary>
    private void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        // The destination is created before its files are copied, and each subfolder gets the same
        // treatment through recursion, so the whole tree is merged without overwriting.
        _fileSystemService.CreateDirectory(destinationDirectory);

        // Copy files
        var files = _fileSystemService.GetFiles(sourceDirectory);
        foreach (var sourceFile in files)
        {
            var destinationFile = Path.Combine(destinationDirectory, Path.GetFileName(sourceFile));
            CopyFileIfNotExists(sourceFile, destinationFile);
        }

        // Copy subdirectories recursively
        var subDirs = _fileSystemService.GetDirectories(sourceDirectory);
        foreach (var subDir in subDirs)
        {
            var destinationSubDir = Path.Combine(destinationDirectory, Path.GetFileName(subDir));
            CopyDirectory(subDir, destinationSubDir);
        }
    }

    /// <summary>
    /// Copies a single file, skipping if the destination already exists.
    /// </summary>
    private void CopyFileIfNotExists(string sourcePath, string destinationPath)
    {
        // Checking first keeps any file already in the new folder, which takes precedence over the
        // copy from the old folder.
        if (_fileSystemService.FileExists(destinationPath))
        {
            _logger?.LogDebug("Skipping existing file during migration: {DestinationPath}", destinationPath);
            return;
        }

        try
        {
            _fileSystemService.CopyFile(sourcePath, destinationPath, overwrite: false);
            _logger?.LogDebug("Migrated file from {SourcePath} to {DestinationPath}", sourcePath, destinationPath);
        }
        catch (Exception ex)
        {
            // A failed copy is logged and skipped, and migration goes on with the next file.
            _logger?.LogError(ex, "Failed to migrate file from {SourcePath} to {DestinationPath}", sourcePath, destinationPath);
        }
    }

    /// <summary>
    /// Writes a marker file indicating the migration has been completed.
    /// </summary>
    private void CreateMigrationMarker(string markerPath)
    {
        try
        {
            // The round-trip "O" format with invariant culture gives the same text on any locale.
            var markerContent = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            _fileSystemService.WriteAllText(markerPath, markerContent);
            _logger?.LogDebug("Created migration marker: {MarkerPath}", markerPath);
        }
        catch (Exception ex)
        {
            // If the marker cannot be written, the next launch finds none and copies again; files
            // already present are then skipped.
            _logger?.LogError(ex, "Failed to create migration marker: {MarkerPath}", markerPath);
        }
    }
}
