namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Shared worker queue for generating library-cache thumbnails ahead of need.
/// </summary>
public interface IThumbnailQueue
{
    /// <summary>Queues a thumbnail for generation on a background thread.</summary>
    void Enqueue(string mediaPath);

    /// <summary>Wakes a paused queue.</summary>
    void Resume();

    /// <summary>Queued plus in-flight thumbnails.</summary>
    int PendingCount { get; }

    /// <summary>
    /// Completes once every queued and in-flight thumbnail has been generated
    /// and the queue is empty.
    /// </summary>
    Task WhenIdleAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops the worker.</summary>
    void Stop();
}
