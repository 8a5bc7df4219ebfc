/*
 * Classifies paths as photo or video and reads a date taken. It builds MediaFile objects one at a
 * time, in batches with an (int, int, string) progress callback, or from a whole directory.
 * Destination folders come either from a MediaFile or from a target directory and a date.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IMediaProcessor
{
    bool IsMedia(string filePath);
    bool IsPhoto(string filePath);
    bool IsVideo(string filePath);
    MediaType? GetMediaType(string filePath);
    DateTime? ExtractDateTaken(string filePath);
    Task<MediaFile?> ProcessMediaAsync(string filePath, CancellationToken token);
    Task<IEnumerable<MediaFile>> ProcessMediaAsync(IEnumerable<string> filePaths, CancellationToken token, Action<int, int, string>? progressCallback = null);
    string BuildDestinationFolder(MediaFile mediaFile);

    /// <summary>
    /// Builds the destination folder for a given library target directory and date.
    /// </summary>
    string BuildDestinationFolder(string? targetDirectory, DateTime dateTaken);
    IEnumerable<MediaFile> ProcessDirectory(string directoryPath);
}
