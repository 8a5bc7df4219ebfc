/*
 * Turns a VirtualDirectory tree into text reports: a Markdown listing, a source mapping, a CSV
 * mapping, and a run summary. The summary is built from processed and failed file lists, start and
 * end times, and the two directories. The synchronous members return strings, which SaveToFile can
 * write out. The async CSV members write straight to a file path, one from the tree and one from a
 * sequence of photos.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IMarkdownGenerator
{
    string GenerateMarkdown(VirtualDirectory rootDirectory, string? destinationPath = null);
    void SaveToFile(string markdown, string filePath);
    string GenerateSourceMapping(VirtualDirectory rootDirectory, string? relativeToPath = null);
    string GenerateCsvMapping(VirtualDirectory rootDirectory, string? relativeToPath = null);
    Task GenerateCsvMappingAsync(VirtualDirectory rootDirectory, string filePath, string? relativeToPath = null, CancellationToken cancellationToken = default);
    Task GenerateCsvMappingFromPhotosAsync(IEnumerable<PhotoFileWithDestination> photos, string filePath, string? relativeToPath = null, CancellationToken cancellationToken = default);
    string GenerateSummary(VirtualDirectory rootDirectory, List<string> processedFiles, List<string> errorFiles, DateTime startTime, DateTime endTime, string sourceDir, string destDir);
}
