using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Copies media from another library into the destination library.
/// </summary>
public interface ILibraryTransferService
{
    /// <summary>
    /// Copies <paramref name="sourceFilePaths"/> into
    /// <paramref name="targetLibraryPath"/>.
    /// </summary>
    Task<LibraryTransferResult> CopyToLibraryAsync(
        IReadOnlyList<string> sourceFilePaths,
        string targetLibraryPath,
        CancellationToken cancellationToken = default);
}
