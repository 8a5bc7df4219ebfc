namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Produces cached thumbnails for images and videos.
/// </summary>
public interface IMediaThumbnailGenerator
{
    /// <summary>
    /// Returns the path to the cached thumbnail for <paramref name="mediaPath"/>,
    /// generating it on cache miss, or null if no thumbnail could be produced.
    /// </summary>
    Task<string?> EnsureThumbnailAsync(string mediaPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the path to the cached large thumbnail for
    /// <paramref name="mediaPath"/>, generating it on cache miss, or null if no
    /// thumbnail could be produced.
    /// </summary>
    Task<string?> EnsureLargeThumbnailAsync(string mediaPath, CancellationToken cancellationToken = default);
}
