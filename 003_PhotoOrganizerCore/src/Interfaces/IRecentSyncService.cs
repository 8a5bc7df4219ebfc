/*
 * Logs photos received from paired devices. Record appends one arrival with its paths, device,
 * size and optional library id. GetSince reads the entries from a UTC cutoff, RemoveByFilePath
 * drops entries by destination path, and AddEntries adds ready-made entries in bulk. Changed lets
 * views refresh after any of these.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Log of media photos arriving from paired phones.
/// </summary>
public interface IRecentSyncService
{
    event EventHandler? Changed;

    /// <param name="filePath">The destination file path after the photo was committed to the local library.</param>
    /// <param name="fileName">Original file name on the phone (used for display).</param>
    /// <param name="thumbPath">Path to the thumbnail, or "" if unavailable.</param>
    /// <param name="deviceId">ID of the paired device that sent this photo.</param>
    /// <param name="fileSizeBytes">Size of the photo on the phone, in bytes (0 if unknown).</param>
    /// <param name="libraryId">ID of the library the file landed in.</param>
    void Record(string filePath, string fileName, string thumbPath, string deviceId, long fileSizeBytes, string? libraryId = null);
    /// <summary>
    /// Returns a read-only list for the window starting at the sinceUtc cutoff.
    /// </summary>
    IReadOnlyList<SyncedPhotoEntry> GetSince(DateTime sinceUtc);

    /// <summary>
    /// Removes every entry whose <see cref="SyncedPhotoEntry.FilePath"/> matches one
    /// of <paramref name="filePaths"/>.
    /// </summary>
    void RemoveByFilePath(IEnumerable<string> filePaths);

    /// <summary>
    /// Adds the given entries to the log.
    /// </summary>
    void AddEntries(IEnumerable<SyncedPhotoEntry> entries);
}
