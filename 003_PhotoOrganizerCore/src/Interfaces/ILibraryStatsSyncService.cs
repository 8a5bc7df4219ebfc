using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Processes remote <see cref="LibraryContentDelta"/> events.
/// </summary>
public interface ILibraryStatsSyncService
{
    /// <summary>Applies a remote delta to the local statistics.</summary>
    void ApplyDelta(LibraryContentDelta delta);
}
