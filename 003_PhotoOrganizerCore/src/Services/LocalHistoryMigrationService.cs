/*
 * Moves a base directory's local history from the LegacyFolderName layout to the NewFolderName
 * layout. It also converts old scan markers, renames data files from LegacyDataFileExtension to
 * DataFileExtension, and renames ".pix" thumbnail folders to ".thumbs". Migrate runs the steps in
 * a fixed order: rename the folder, rename the data files inside it, convert the scan marker, hide
 * the tree, then handle thumbnail folders across the whole base tree. Each step logs its own
 * failures and carries on, so one bad file does not stop the rest. An in-memory set makes later
 * calls for the same directory do nothing for the life of this instance.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Migrates legacy PhotoCleaner local history layout to Pixfolia local history layout.
/// Old: &lt;folder&gt;/.photocleaner/... and per-file ".pcdata".
/// New: &lt;folder&gt;/.pixfolia/... and per-file ".pxf".
/// </summary>
public sealed class LocalHistoryMigrationService : ILocalHistoryMigrationService
{
    private const string LegacyFolderName = ".photocleaner";
    private const string NewFolderName = ".pixfolia";
    private const string IndexFolderName = "library_index";
    /// <summary>
    /// Both legacy markers, the text one and the one already carrying the new extension, end up as
    /// the single ScanMarkerName file inside IndexFolderName.
    /// </summary>
    private const string LegacyScanMarkerName = "_scanned.marker";
    private const string LegacyPxfScanMarkerName = "_scanned.pxf";
    private const string ScanMarkerName = "_last_full_scan.pxf";

    private const string LegacyDataFileExtension = ".pcdata";
    private const string DataFileExtension = ".pxf";
    
    private readonly IFileSystemService _fileSystemService;
    private readonly ILogger<LocalHistoryMigrationService> _logger;
    private readonly IRootPcdtFileService _rootPcdtFileService;
    /// <summary>
    /// Paths are compared case-insensitively but not normalized, so "C:\Lib" and "c:\lib" count as
    /// one directory while "C:\Lib\" counts as another. A directory is added only after every step
    /// has run, so a call that throws is retried on the next call.
    /// </summary>
    private readonly HashSet<string> _migratedDirectories;

    public LocalHistoryMigrationService(
        IFileSystemService fileSystemService,
        ILogger<LocalHistoryMigrationService>? logger = null,
        IRootPcdtFileService? rootPcdtFileService = null)
    {
        _fileSystemService = fileSystemService ?? throw new ArgumentNullException(nameof(fileSystemService));
        _logger = logger ?? NullLogger<LocalHistoryMigrationService>.Instance;
        _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
        _migratedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Performs migration once per base directory (in-process memorization).
    /// </summary>
    public void Migrate(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            throw new ArgumentException("Base directory cannot be null or empty", nameof(baseDirectory));
        }

        if (_migratedDirectories.Contains(baseDirectory))
        {
            return;
        }

        string legacyPhotoCleanerDirectoryPath = Path.Combine(baseDirectory, LegacyFolderName);
        string newPixfoliaDirectoryPath = Path.Combine(baseDirectory, NewFolderName);

        // 1) Rename folder (.photocleaner -> .pixfolia) only when new folder does not exist.
        if (_fileSystemService.DirectoryExists(legacyPhotoCleanerDirectoryPath) && !_fileSystemService.DirectoryExists(newPixfoliaDirectoryPath))
        {
            _logger.LogInformation("Renaming local history folder from {LegacyPath} to {NewPath}", legacyPhotoCleanerDirectoryPath, newPixfoliaDirectoryPath);
            _fileSystemService.MoveDirectory(legacyPhotoCleanerDirectoryPath, newPixfoliaDirectoryPath);
        }
        else if (_fileSystemService.DirectoryExists(legacyPhotoCleanerDirectoryPath) && _fileSystemService.DirectoryExists(newPixfoliaDirectoryPath))
        {
            _logger.LogWarning("Cannot rename {LegacyPath} to {NewPath} because the target already exists; manual cleanup may be required if you want to keep a single local history folder", legacyPhotoCleanerDirectoryPath, newPixfoliaDirectoryPath);
        }

        // 2) Rename all ".pcdata" -> ".pxf" inside the folder.
        //    The ".photocleaner" folder was created for PhotoCleaner previously.
        if (Directory.Exists(newPixfoliaDirectoryPath))
        {
            RenamePcdataFiles(newPixfoliaDirectoryPath);
            MigrateScanMarker(baseDirectory);
            MarkTreeHidden(newPixfoliaDirectoryPath);
        }

        // 3) Rename legacy ".pix" thumbnail folders to ".thumbs".
        MigrateThumbnailFolders(baseDirectory);

        _migratedDirectories.Add(baseDirectory);
    }

    /// <summary>
    /// Leaves at most one marker, named ScanMarkerName. An existing new marker wins; otherwise the
    /// LegacyPxfScanMarkerName file is renamed to it, or the text marker is converted into it.
    /// </summary>
    private void MigrateScanMarker(string baseDirectory)
    {
        string legacyIndexDirectoryPath = Path.Combine(baseDirectory, NewFolderName, IndexFolderName);
        string legacyMarkerFilePath = Path.Combine(legacyIndexDirectoryPath, LegacyScanMarkerName);
        string legacyPxfMarkerFilePath = Path.Combine(legacyIndexDirectoryPath, LegacyPxfScanMarkerName);
        string nextMarkerFilePath = Path.Combine(legacyIndexDirectoryPath, ScanMarkerName);

        try
        {
            if (File.Exists(legacyPxfMarkerFilePath))
            {
                if (!File.Exists(nextMarkerFilePath))
                {
                    File.Move(legacyPxfMarkerFilePath, nextMarkerFilePath);
                    _logger.LogInformation("Renamed scan marker {LegacyMarker} to {Marker}", legacyPxfMarkerFilePath, nextMarkerFilePath);
                }
                else
                {
                    File.Delete(legacyPxfMarkerFilePath);
                }
            }

            if (File.Exists(legacyMarkerFilePath) && !File.Exists(nextMarkerFilePath))
            {
                string markerText = File.ReadAllText(legacyMarkerFilePath);
                // The text marker is parsed as an invariant-culture round-trip timestamp. Text
                // that fails to parse, or parses to DateTime's default value, is replaced by the
                // current UTC time, so the converted marker always has a usable value.
                if (!DateTime.TryParse(markerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime scannedAtUtc)
                    || scannedAtUtc == default)
                {
                    scannedAtUtc = DateTime.UtcNow;
                }

                _rootPcdtFileService.Write(nextMarkerFilePath, RootPcdtFileConstants.FileType.LibraryIndexScan, new LibraryIndexScanMarker
                {
                    ScannedAtUtc = scannedAtUtc
                });

                _logger.LogInformation("Converted legacy scan marker {LegacyMarker} to {Marker}", legacyMarkerFilePath, nextMarkerFilePath);
            }

            // The legacy text marker is deleted only once a new marker exists, whether that marker
            // was just renamed, just converted or already there; File.Delete does not throw when
            // the file is already gone.
            if (File.Exists(nextMarkerFilePath))
            {
                File.Delete(legacyMarkerFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not migrate legacy scan marker {LegacyMarker}", legacyMarkerFilePath);
        }
    }

    private void RenamePcdataFiles(string rootDirectory)
    {
        List<string> legacyFiles;
        try
        {
            // The list is taken in full before any renames, so moving files does not change the
            // enumeration while it runs.
            legacyFiles = Directory
                .EnumerateFiles(rootDirectory, $"*{LegacyDataFileExtension}", SearchOption.AllDirectories)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not enumerate legacy data files under {Directory}", rootDirectory);
            return;
        }

        foreach (string legacyPath in legacyFiles)
        {
            // For example, index/a.pcdata becomes index/a.pxf in the same folder.
            string targetPath = Path.ChangeExtension(legacyPath, DataFileExtension);
            try
            {
                // An existing file with the new extension wins, and the legacy copy is deleted
                // rather than overwriting it.
                if (File.Exists(targetPath))
                {
                    File.Delete(legacyPath);
                }
                else
                {
                    File.Move(legacyPath, targetPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not rename legacy data file {LegacyFile} to {Target}", legacyPath, targetPath);
            }
        }
    }

    private void MigrateThumbnailFolders(string baseDirectory)
    {
        List<string> legacyThumbFolders;
        try
        {
            // The search covers every folder under the base directory, not just the history
            // folder, and the list is taken before any folder is moved.
            legacyThumbFolders = Directory
                .EnumerateDirectories(baseDirectory, ".pix", SearchOption.AllDirectories)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not enumerate legacy thumbnail folders under {Directory}", baseDirectory);
            return;
        }

        foreach (string legacyFolderPath in legacyThumbFolders)
        {
            string? parentDirectoryPath = Path.GetDirectoryName(legacyFolderPath);
            // A folder with no parent directory is skipped, since no sibling ".thumbs" path can be
            // built for it.
            if (string.IsNullOrEmpty(parentDirectoryPath))
            {
                continue;
            }

            string targetFolderPath = Path.Combine(parentDirectoryPath, ".thumbs");
            try
            {
                // If ".thumbs" does not exist yet, the whole folder is moved in one step;
                // otherwise the two are merged file by file. Either way the result is then hidden.
                if (!Directory.Exists(targetFolderPath))
                {
                    Directory.Move(legacyFolderPath, targetFolderPath);
                }
                else
                {
                    MergeDirectory(legacyFolderPath, targetFolderPath);
                }

                MarkTreeHidden(targetFolderPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not rename thumbnail folder {LegacyFolder} to {Target}", legacyFolderPath, targetFolderPath);
            }
        }
    }

    /// <summary>
    /// Merges sourceDirectory into targetDirectory, where the target always wins: a file that
    /// already exists in the target causes the source copy to be deleted. A missing subfolder is
    /// moved whole, and one that exists is merged recursively. Exceptions are not caught here; they
    /// reach the caller's per-folder catch.
    /// </summary>
    private void MergeDirectory(string sourceDirectory, string targetDirectory)
    {
        foreach (string sourceFile in Directory.EnumerateFiles(sourceDirectory))
        {
            string targetFile = Path.Combine(targetDirectory, Path.GetFileName(sourceFile));
            if (File.Exists(targetFile))
            {
                File.Delete(sourceFile);
                continue;
            }

            File.Move(sourceFile, targetFile);
        }

        foreach (string sourceSub in Directory.EnumerateDirectories(sourceDirectory))
        {
            string targetSub = Path.Combine(targetDirectory, Path.GetFileName(sourceSub));
            if (!Directory.Exists(targetSub))
            {
                Directory.Move(sourceSub, targetSub);
                continue;
            }

            MergeDirectory(sourceSub, targetSub);
        }

        // A non-recursive delete works here because the loops above have moved or deleted
        // everything inside sourceDirectory.
        Directory.Delete(sourceDirectory);
    }

    /// <summary>
    /// Sets the hidden attribute on the root, then on every folder and file below it. The root is
    /// marked outside the try, so its exceptions reach the caller, while an IO or access error
    /// during the walk silently stops marking the rest.
    /// </summary>
    private static void MarkTreeHidden(string rootDirectory)
    {
        InternalFolderHelper.MarkHidden(rootDirectory);

        try
        {
            foreach (string directoryPath in Directory.EnumerateDirectories(
                         rootDirectory, "*", SearchOption.AllDirectories))
            {
                InternalFolderHelper.MarkHidden(directoryPath);
            }

            foreach (string filePath in Directory.EnumerateFiles(rootDirectory, "*", SearchOption.AllDirectories))
            {
                InternalFolderHelper.MarkHidden(filePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: hidden attribute improves UX but data integrity is still preserved.
        }
    }
}
