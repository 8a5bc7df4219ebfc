/*
 * Builds Markdown and CSV reports from a VirtualDirectory tree of organized media, and stores no
 * state between calls, so its methods can run in any order. CollectSourceMappings flattens the
 * tree depth-first into (source path, virtual path, file) tuples. The mapping report and both
 * tree-based CSV writers read from those tuples. The folder-tree view walks only folders whose
 * names parse as years, and the recursive counters supply totals for every report. SaveToFile
 * writes any returned string to disk, and the async CSV writers stream rows straight to a file.
 */
using System.Text;
using PhotoOrganizer.Core.Extensions;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
///     Service for generating documentation about the organized directory structure
/// </summary>
public class MarkdownGenerator : IMarkdownGenerator
{
    /// <summary>
    ///     Generates a markdown tree representation of the directory structure
    /// </summary>
    /// <param name="rootDirectory">The root directory structure</param>
    /// <param name="destinationPath">Optional destination path for the markdown files</param>
    /// <returns>Markdown text</returns>
    public string GenerateMarkdown(VirtualDirectory rootDirectory, string? destinationPath = null)
    {
        // Writes a title, the counts, an optional link, and then a fenced text tree of year
        // folders, three levels deep, drawn with box-drawing branches.
        var sb = new StringBuilder();

        sb.AppendLine("# Directory Structure");
        sb.AppendLine();
        sb.AppendLine("*Organized media collection structure*");
        sb.AppendLine();

        // Count files and directories (minus 1 for the root)
        var totalFiles = CountMediaFiles(rootDirectory);
        // CountDirectories counts the node it starts from, so one is subtracted to drop the root.
        // A root with 2 years holding 3 events each counts 9 and reports 8.
        var totalDirs = CountDirectories(rootDirectory) - 1; // Exclude root

        // Add structure overview section
        sb.AppendLine("## Structure Overview");
        sb.AppendLine();
        sb.AppendLine($"- **Total Media Files**: {totalFiles}");
        sb.AppendLine($"- **Total Directories**: {totalDirs}");
        // This is the number of the root's direct children, whatever their names, so it can differ
        // from the number of year folders drawn below when the years sit deeper or other folders
        // sit beside them.
        sb.AppendLine($"- **Years**: {rootDirectory.Subdirectories.Count}");
        sb.AppendLine();

        // Add tree section
        sb.AppendLine("## File Tree");
        sb.AppendLine();

        // Add destination as a markdown link if provided
        if (!string.IsNullOrEmpty(destinationPath))
        {
            sb.AppendLine(
                $"**Target Directory**: [📁 {destinationPath}](file:///{destinationPath.Replace('\\', '/')})");
            sb.AppendLine();
        }

        // Begin tree visualization
        sb.AppendLine("```");

        // Find year directories (directories with numeric names)
        var yearDirectories = FindYearDirectories(rootDirectory);

        // Generate tree structure for year directories only
        for (var i = 0; i < yearDirectories.Count; i++)
        {
            // The year folders come from FindYearDirectories already sorted by name. The last one
            // gets the closing branch so that no vertical line trails below it.
            var yearDir = yearDirectories[i];
            var isLastYear = i == yearDirectories.Count - 1;

            // "└── " marks the final sibling and "├── " marks any other. Deeper rows repeat this
            // choice.
            var prefix = isLastYear ? "└── " : "├── ";
            sb.AppendLine($"{prefix}📁 {yearDir.Name}");

            // Add subdirectories (events/categories)
            var subdirs = yearDir.Subdirectories.OrderBy(d => d.Name).ToList();
            for (var j = 0; j < subdirs.Count; j++)
            {
                var subdir = subdirs[j];
                var isLastSubdir = j == subdirs.Count - 1;

                // A child row continues the vertical bar only while its parent still has siblings
                // below. Under the last year the indent is blank: for a non-last event there, the
                // row starts "    ├── ".
                var subPrefix = isLastYear ? "    " : "│   ";
                var subBranch = isLastSubdir ? "└── " : "├── ";

                sb.AppendLine($"{subPrefix}{subBranch}📁 {subdir.Name}");

                // Add sub-subdirectories if any
                var subSubdirs = subdir.Subdirectories.OrderBy(d => d.Name).ToList();
                for (var k = 0; k < subSubdirs.Count; k++)
                {
                    var subSubdir = subSubdirs[k];
                    var isLastSubSubdir = k == subSubdirs.Count - 1;

                    // Indents build up level by level, so each column shows whether that ancestor
                    // was the last of its siblings.
                    var subSubPrefix = subPrefix + (isLastSubdir ? "    " : "│   ");
                    var subSubBranch = isLastSubSubdir ? "└── " : "├── ";

                    sb.AppendLine($"{subSubPrefix}{subSubBranch}📁 {subSubdir.Name}");

                    // Add the media files of this directory
                    var mediaFiles = subSubdir.MediaFiles.OrderBy(p => p.FileName).ToList();
                    // Media files are listed only at this third level, below year and event. Files
                    // held directly in a year or event folder are counted in the totals but never
                    // drawn.
                    for (var l = 0; l < mediaFiles.Count; l++)
                    {
                        var isLastMedia = l == mediaFiles.Count - 1;

                        // The file indent extends the sub-subfolder indent by one more column,
                        // following the same last-sibling rule.
                        var mediaPrefix = subSubPrefix + (isLastSubSubdir ? "    " : "│   ");
                        var mediaBranch = isLastMedia ? "└── " : "├── ";

                        sb.AppendLine(
                            $"{mediaPrefix}{mediaBranch}📷 {mediaFiles[l].FileName}");
                    }
                }
            }
        }

        // End tree visualization
        sb.AppendLine("```");
        sb.AppendLine();

        // The fence is closed even when no year folders were found, which leaves an empty code
        // block.
        return sb.ToString();
    }

    /// <summary>
    ///     Generates a detailed mapping of source files to their destination
    /// </summary>
    /// <param name="rootDirectory">The root directory structure</param>
    /// <param name="relativeToPath">Optional path to make paths relative to</param>
    /// <returns>Markdown content with source to destination mappings</returns>
    public string GenerateSourceMapping(VirtualDirectory rootDirectory, string? relativeToPath = null)
    {
        // Flattens the tree once, then builds three parts from the same tuples: statistics, a
        // per-source-folder list, and a reverse table grouped by virtual folder.
        var sb = new StringBuilder();
        var sourceMappings = new List<(string sourcePath, string virtualPath, MediaFile file)>();

        // Collect all source to virtual path mappings
        CollectSourceMappings(rootDirectory, "", sourceMappings);

        sb.AppendLine("# Photo Mapping Report");
        // The local clock is used, not UTC, so the stamp reflects the machine's time zone.
        sb.AppendLine($"*Generated on {DateTime.Now:yyyy-MM-dd} at {DateTime.Now:HH:mm}*");
        sb.AppendLine();
        sb.AppendLine("This document maps each original media file to its organized location in the " +
                      "virtual directory structure.");
        sb.AppendLine();

        // Add statistics
        sb.AppendLine("## Collection Statistics");
        sb.AppendLine();
        sb.AppendLine($"- **Total Media Files**: {sourceMappings.Count}");
        // Distinct parent folders of the original paths. Two files from the same source folder
        // count once.
        sb.AppendLine($"- **Source Directories**: " +
                      $"{sourceMappings.Select(m => Path.GetDirectoryName(m.sourcePath)).Distinct().Count()}");
        // Unlike the tree report, this count keeps the root, so the same tree reports one more
        // directory here.
        sb.AppendLine($"- **Virtual Directories**: {CountDirectories(rootDirectory)}");

        // Only files with a DateTaken give a year. Undated files still appear in the maps but add
        // nothing here.
        var years = sourceMappings
            .Where(m => m.file.DateTaken != null)
            .Select(m => m.file.DateTaken!.Value.Year)
            .Distinct()
            .OrderBy(y => y)
            .ToList();

        // When no file has a date, the Years Covered line is left out entirely.
        if (years.Count != 0)
            sb.AppendLine($"- **Years Covered**: {string.Join(", ", years)}");

        sb.AppendLine();

        // Add mapping table grouped by source directory
        sb.AppendLine("## Source → Destination Map");
        sb.AppendLine();

        // Files are grouped by original folder with the groups sorted by name, and each group
        // becomes a heading with one bullet per file.
        var sourceGroups = sourceMappings
            .GroupBy(m => Path.GetDirectoryName(m.sourcePath))
            .OrderBy(g => g.Key);

        foreach (var group in sourceGroups)
        {
            var sourceDir = group.Key ?? "Unknown";
            // A matching prefix is removed along with any leading separators. With relativeToPath
            // C:\Photos, C:\Photos\Trip becomes Trip. Folders outside that prefix keep their full
            // path.
            if (!string.IsNullOrEmpty(relativeToPath) && sourceDir.StartsWith(relativeToPath))
            {
                sourceDir = sourceDir.Substring(relativeToPath.Length).TrimStart('\\', '/');
            }

            sb.AppendLine($"### Source: `{sourceDir}`");
            sb.AppendLine();

            foreach (var mapping in group.OrderBy(m => m.sourcePath))
            {
                var fileName = Path.GetFileName(mapping.sourcePath);
                var virtualPath = mapping.virtualPath;

                sb.AppendLine($"- `{fileName}` ➡️ **{virtualPath}**");
            }

            sb.AppendLine();
        }

        // Add reverse lookup section for easier navigation
        sb.AppendLine("## Reverse Lookup");
        sb.AppendLine();
        sb.AppendLine("Find the original source of media files in the virtual structure");
        sb.AppendLine();

        // Virtual paths are joined with '/'. Replacing it with '\' gives the group keys one
        // separator style, so 2021/Trip and 2021\Trip land in the same group.
        var destinationGroups = sourceMappings
            .GroupBy(m => Path.GetDirectoryName(m.virtualPath)?.Replace("/", "\\"))
            .OrderBy(g => g.Key);

        foreach (var group in destinationGroups)
        {
            // A null key means the virtual path had no directory part, so such files are shown
            // under Root.
            var destDir = group.Key ?? "Root";
            sb.AppendLine($"### Virtual: `{destDir}`");
            sb.AppendLine();
            sb.AppendLine("| Virtual File | Original Source |");
            sb.AppendLine("| --- | --- |");

            foreach (var mapping in group.OrderBy(m => Path.GetFileName(m.virtualPath)))
            {
                // This is the file name inside the virtual folder, which fills the Virtual File
                // column.
                var originalName = Path.GetFileName(mapping.virtualPath);
                var sourcePath = mapping.sourcePath;

                // Only the source column is made relative. Virtual paths are already relative to
                // the root name.
                if (!string.IsNullOrEmpty(relativeToPath) && sourcePath.StartsWith(relativeToPath))
                {
                    sourcePath = sourcePath.Substring(relativeToPath.Length).TrimStart('\\', '/');
                }

                sb.AppendLine($"| {originalName} | `{sourcePath}` |");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    ///     Saves markdown content to a file
    /// </summary>
    /// <param name="content">The markdown content</param>
    /// <param name="filePath">The file path to save to</param>
    public void SaveToFile(string content, string filePath)
    {
        // Creates the parent folder first, then overwrites any existing file. The UTF-8 encoding
        // is written without a byte-order mark.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? string.Empty);
        File.WriteAllText(filePath, content, new UTF8Encoding(false));
    }

    /// <summary>
    ///     Generates a CSV file with source to destination mappings (streaming version to avoid OOM)
    /// </summary>
    /// <param name="rootDirectory">The root directory structure</param>
    /// <param name="filePath">The file path to save the CSV file to</param>
    /// <param name="relativeToPath">Optional path to make paths relative to</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    public async Task GenerateCsvMappingAsync(VirtualDirectory rootDirectory, string filePath,
        string? relativeToPath = null, CancellationToken cancellationToken = default)
    {
        // Writes the same CSV as GenerateCsvMapping, but sends each row to the file as it goes
        // instead of building one string.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? string.Empty);

        var sourceMappings = new List<(string sourcePath, string virtualPath, MediaFile file)>();
        CollectSourceMappings(rootDirectory, "", sourceMappings);

        // Passing false opens the file for overwrite, not append, so each run replaces the
        // previous CSV.
        using var writer = new StreamWriter(filePath, false, new UTF8Encoding(false));
        await writer.WriteLineAsync("IsDuplicate,Source,Target").ConfigureAwait(false);

        foreach (var mapping in sourceMappings.OrderBy(m => m.sourcePath))
        {
            // Cancellation is checked before each row. When it throws, disposing the writer keeps
            // the header and the rows already written.
            cancellationToken.ThrowIfCancellationRequested();

            var sourcePath = mapping.sourcePath;
            var target = mapping.virtualPath;
            var isDuplicate = mapping.file.IsDuplicate ? "Yes" : "No";

            // Make path relative if requested
            if (!string.IsNullOrEmpty(relativeToPath) && sourcePath.StartsWith(relativeToPath))
            {
                sourcePath = sourcePath.Substring(relativeToPath.Length).TrimStart('\\', '/');
            }

            // Escape commas and quotes in CSV
            sourcePath = "\"" + sourcePath.Replace("\"", "\"\"") + "\"";
            // Both path fields are always quoted, with inner quotes doubled: a"b.jpg becomes
            // "a""b.jpg". Commas inside paths then stay within one field.
            target = "\"" + target.Replace("\"", "\"\"") + "\"";

            // A row reads like No,"2019\a.jpg","Organized/2019/Trip/a.jpg". The Yes/No flag is
            // never quoted.
            await writer.WriteLineAsync($"{isDuplicate},{sourcePath},{target}").ConfigureAwait(false);
        }

        // This pushes buffered rows to disk before the writer is disposed.
        await writer.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    ///     Generates a CSV file with source to destination mappings from photo list (streaming version to avoid OOM)
    /// </summary>
    /// <param name="photos">Source photos with their destination folders</param>
    /// <param name="filePath">The file path to save the CSV file to</param>
    /// <param name="relativeToPath">Optional path to make paths relative to</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    public async Task GenerateCsvMappingFromPhotosAsync(
        IEnumerable<PhotoFileWithDestination> photos,
        string filePath,
        string? relativeToPath = null,
        CancellationToken cancellationToken = default)
    {
        // Uses the same format as the tree-based CSV, but reads rows from a flat photo list
        // instead of walking a VirtualDirectory.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? string.Empty);

        using var writer = new StreamWriter(filePath, false, new UTF8Encoding(false));
        await writer.WriteLineAsync("IsDuplicate,Source,Target").ConfigureAwait(false);

        // OrderBy reads the whole sequence before the first row is written, so a lazy source is
        // fully enumerated at this point.
        foreach (var photo in photos.OrderBy(p => p.SourcePath))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sourcePath = photo.SourcePath;
            // Target here is the destination folder, not a full file path, so the two CSV variants
            // differ in this column.
            var target = photo.DestinationFolder;
            var isDuplicate = photo.IsDuplicate ? "Yes" : "No";

            // Make path relative if requested
            if (!string.IsNullOrEmpty(relativeToPath) && sourcePath.StartsWith(relativeToPath))
            {
                sourcePath = sourcePath.Substring(relativeToPath.Length).TrimStart('\\', '/');
            }

            // Escape commas and quotes in CSV
            sourcePath = "\"" + sourcePath.Replace("\"", "\"\"") + "\"";
            // Quoting matches the other CSV writers: wrapped in quotes, with inner quotes doubled.
            target = "\"" + target.Replace("\"", "\"\"") + "\"";

            await writer.WriteLineAsync($"{isDuplicate},{sourcePath},{target}").ConfigureAwait(false);
        }

        await writer.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    ///     Generates a CSV file with source to destination mappings (builds full string in memory)
    /// </summary>
    /// <param name="rootDirectory">The root directory structure</param>
    /// <param name="relativeToPath">Optional path to make paths relative to</param>
    /// <returns>CSV content with source to destination mappings</returns>
    public string GenerateCsvMapping(VirtualDirectory rootDirectory, string? relativeToPath = null)
    {
        // Produces the exact text of GenerateCsvMappingAsync but keeps it all in memory and takes
        // no cancellation token.
        var sb = new StringBuilder();
        var sourceMappings = new List<(string sourcePath, string virtualPath, MediaFile file)>();

        // Collect all source to virtual path mappings
        CollectSourceMappings(rootDirectory, "", sourceMappings);

        // Add CSV header
        sb.AppendLine("IsDuplicate,Source,Target");

        // Add all mappings sorted by source path with duplicate indicator
        foreach (var mapping in sourceMappings.OrderBy(m => m.sourcePath))
        {
            var sourcePath = mapping.sourcePath;
            var target = mapping.virtualPath;
            var isDuplicate = mapping.file.IsDuplicate ? "Yes" : "No";

            // Make path relative if requested
            if (!string.IsNullOrEmpty(relativeToPath) && sourcePath.StartsWith(relativeToPath))
            {
                sourcePath = sourcePath.Substring(relativeToPath.Length).TrimStart('\\', '/');
            }

            // Escape commas and quotes in CSV
            sourcePath = "\"" + sourcePath.Replace("\"", "\"\"") + "\"";
            target = "\"" + target.Replace("\"", "\"\"") + "\"";

            sb.AppendLine($"{isDuplicate},{sourcePath},{target}");
        }

        return sb.ToString();
    }

    /// <summary>
    ///     Generates a summary of the directory structure and file distribution
    /// </summary>
    /// <param name="rootDirectory">The root directory structure</param>
    /// <param name="processedFiles">List of files that were processed</param>
    /// <param name="errorFiles">List of files that had errors</param>
    /// <param name="startTime">When processing started</param>
    /// <param name="endTime">When processing ended</param>
    /// <param name="sourceDir">Source directory path</param>
    /// <param name="destDir">Destination directory path</param>
    /// <returns>Markdown summary content</returns>
    public string GenerateSummary(
        VirtualDirectory rootDirectory,
        List<string> processedFiles,
        List<string> errorFiles,
        DateTime startTime,
        DateTime endTime,
        string sourceDir,
        string destDir)
    {
        var sb = new StringBuilder();
        // The duration is endTime minus startTime, and it drives both the time line and the speed
        // line below.
        var duration = endTime - startTime;

        sb.AppendLine("# PhotoCleaner - Execution Report");
        sb.AppendLine();
        sb.AppendLine($"*Generated on {endTime:yyyy-MM-dd} at {endTime:HH:mm:ss}*");
        sb.AppendLine();

        // Time information
        sb.AppendLine("## Time Information");
        sb.AppendLine();
        sb.AppendLine($"- **Processing Start**: {startTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"- **Processing End**: {endTime:yyyy-MM-dd HH:mm:ss}");
        // Whole minutes come from the total, and seconds come from the seconds component. 3725
        // seconds shows as 62 minutes and 5 seconds, with hours folded into the minutes.
        sb.AppendLine($"- **Total Duration**: {(int)duration.TotalMinutes} minutes and {duration.Seconds} seconds");
        sb.AppendLine();

        // Directory information
        sb.AppendLine("## Directories");
        sb.AppendLine();
        sb.AppendLine($"- **Source Directory**: `{sourceDir}`");
        sb.AppendLine($"- **Destination Directory**: `{destDir}`");
        sb.AppendLine();

        // Statistics
        sb.AppendLine("## Statistics");
        sb.AppendLine();
        sb.AppendLine($"- **Files Processed**: {processedFiles.Count}");
        sb.AppendLine($"- **Errors**: {errorFiles.Count}");

        // With no processed and no failed files the rate stays at 100, which avoids a division by
        // zero. 90 processed and 10 errors give 90.0%.
        var successRate = 100.0;
        if (processedFiles.Count + errorFiles.Count > 0)
        {
            successRate = 100.0 * processedFiles.Count / (processedFiles.Count + errorFiles.Count);
        }

        sb.AppendLine($"- **Success Rate**: {successRate:F1}%");

        // This count includes the root node itself.
        var dirCount = CountDirectories(rootDirectory);
        sb.AppendLine($"- **Directories Created**: {dirCount}");

        // Only successful files count toward speed. 120 files in 60 seconds gives 2.00, and a zero
        // or negative duration leaves 0.00.
        var speed = 0.0;
        if (duration.TotalSeconds > 0)
        {
            speed = processedFiles.Count / duration.TotalSeconds;
        }

        sb.AppendLine($"- **Average Speed**: {speed:F2} files/second");
        sb.AppendLine();

        // List errors if any
        if (errorFiles.Count > 0)
        {
            // The errors are listed in the order given, one code-formatted bullet each, and the
            // section appears only when there is at least one.
            sb.AppendLine("## Files with Errors");
            sb.AppendLine();
            sb.AppendLine("The following files could not be processed:");
            sb.AppendLine();
            foreach (var error in errorFiles)
            {
                sb.AppendLine($"- `{error}`");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    ///     Recursively collects source to virtual path mappings
    /// </summary>
    /// <param name="directory">Current directory</param>
    /// <param name="currentPath">Current virtual path</param>
    /// <param name="mappings">List to collect mappings into</param>
    private void CollectSourceMappings(
        VirtualDirectory directory,
        string currentPath,
        List<(string sourcePath, string virtualPath, MediaFile file)> mappings)
    {
        // The virtual path starts at the root's own name. Root Organized, year 2021 and event Trip
        // give Organized/2021/Trip.
        var dirPath = string.IsNullOrEmpty(currentPath)
            ? directory.Name
            : $"{currentPath}/{directory.Name}";

        // Add media files in this directory
        foreach (var media in directory.MediaFiles)
        {
            // Each file pairs its original path with the folder path plus its file name. The
            // MediaFile is kept so callers can read DateTaken and IsDuplicate.
            mappings.Add((media.SourcePath, $"{dirPath}/{media.FileName}", media));
        }

        // Recursively process subdirectories
        foreach (var subdir in directory.Subdirectories)
        {
            // Files are gathered depth-first in tree order. Every caller sorts afterwards, so the
            // order here does not reach the output.
            CollectSourceMappings(subdir, dirPath, mappings);
        }
    }

    /// <summary>
    ///     Counts the total number of directories in the tree
    /// </summary>
    /// <param name="directory">The root directory to count from</param>
    /// <returns>Total directory count</returns>
    private int CountDirectories(VirtualDirectory directory)
    {
        // Each node counts as one plus all its descendants. A root with 2 years of 3 events each
        // gives 1 + 2 + 6 = 9.
        return 1 + directory.Subdirectories.Sum(CountDirectories);
    }

    /// <summary>
    ///     Counts the total number of media files in the tree
    /// </summary>
    /// <param name="directory">The root directory to count from</param>
    /// <returns>Total media file count</returns>
    private int CountMediaFiles(VirtualDirectory directory)
    {
        // Adds each folder's own files to those of every descendant, so the result covers the
        // whole subtree.
        return directory.MediaFiles.Count + directory.Subdirectories.Sum(CountMediaFiles);
    }

    /// <summary>
    ///     Finds directories that represent years (numeric directory names)
    /// </summary>
    /// <param name="rootDirectory">The root directory to search in</param>
    /// <returns>List of year directories</returns>
    private List<VirtualDirectory> FindYearDirectories(VirtualDirectory rootDirectory)
    {
        // Look for directories with numeric names (years) at any level
        var yearDirs = new List<VirtualDirectory>();

        // The names are sorted as text, which matches numeric order for plain four-digit years
        // such as 1999 and 2021.
        FindYearDirectoriesRecursive(rootDirectory, yearDirs);

        // Sort by year number
        return yearDirs.OrderBy(d => d.Name).ToList();
    }

    /// <summary>
    ///     Recursively searches for year directories (directories with numeric names)
    /// </summary>
    /// <param name="directory">Current directory to search in</param>
    /// <param name="yearDirs">List to collect year directories into</param>
    private void FindYearDirectoriesRecursive(VirtualDirectory directory, List<VirtualDirectory> yearDirs)
    {
        // Check if current directory is a year directory
        if (IsYearDirectory(directory.Name))
        {
            // The search stops at the first year folder on each branch, so year-named folders
            // nested inside it are not collected separately.
            yearDirs.Add(directory);
            return;
        }

        // Recursively check subdirectories
        foreach (var subdir in directory.Subdirectories)
        {
            FindYearDirectoriesRecursive(subdir, yearDirs);
        }
    }

    private bool IsYearDirectory(string directoryName)
    {
        // A name counts only if it parses as an integer from 1900 through 2100. Names such as
        // 1899, 2101 or Events are skipped, and the search goes on into their children.
        return int.TryParse(directoryName, out var year) && year is >= 1900 and <= 2100;
    }
}
