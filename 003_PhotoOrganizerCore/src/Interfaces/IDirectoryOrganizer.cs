/*
 * Copies media into a year/month/day folder tree (or flat into a pool folder) and returns the
 * resulting virtual tree, which can then be rendered as a Markdown tree, a mapping table or CSV.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IDirectoryOrganizer
{
    /// <summary>
    /// Organizes by each file's DateTaken; files without one are skipped.
    /// </summary>
    Task<VirtualDirectory> OrganizeMediaAsync(
        IEnumerable<MediaFile> mediaFiles,
        ProcessingHistory history,
        CancellationToken cancellationToken,
        Func<int, int, string, Task>? onProgress = null,
        DuplicateHandling duplicateHandling = DuplicateHandling.Skip,
        CopyVerificationLevel verificationLevel = CopyVerificationLevel.SizeOnly);
    /// <summary>
    /// Organizes photos whose DestinationFolder already ends in year, month and day segments.
    /// </summary>
    Task<VirtualDirectory> OrganizeMediaAsync(
        IEnumerable<PhotoFileWithDestination> photoFiles,
        ProcessingHistory history,
        CancellationToken cancellationToken,
        Func<int, int, string, Task>? onProgress = null,
        DuplicateHandling duplicateHandling = DuplicateHandling.Skip,
        CopyVerificationLevel verificationLevel = CopyVerificationLevel.SizeOnly);
    /// <summary>
    /// Copies each photo flat into its DestinationFolder under a non-clashing name.
    /// </summary>
    Task<VirtualDirectory> OrganizeMediaPoolAsync(
        IEnumerable<PhotoFileWithDestination> photoFiles,
        ProcessingHistory history,
        CancellationToken cancellationToken,
        Func<int, int, string, Task>? onProgress = null,
        DuplicateHandling duplicateHandling = DuplicateHandling.Skip,
        CopyVerificationLevel verificationLevel = CopyVerificationLevel.SizeOnly);
    string BuildMarkdownTree(VirtualDirectory rootDirectory);
    string GenerateMappingTable(VirtualDirectory rootDirectory);
    string GenerateCsvMapping(VirtualDirectory rootDirectory);
}
