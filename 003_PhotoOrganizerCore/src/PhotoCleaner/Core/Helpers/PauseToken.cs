/*
 * The waiting side of a pause switch handed to long-running work, such as a library scan. Work
 * calls WaitWhilePausedAsync between items; it completes at once unless the owning
 * PauseTokenSource is paused, and then when it resumes or the cancellation token fires. The
 * default value has no source and never pauses.
 */
namespace PhotoCleaner.Core.Helpers;

public readonly struct PauseToken
{
    private readonly PauseTokenSource? _source;

    internal PauseToken(PauseTokenSource source) => _source = source;

    public bool IsPaused => _source?.IsPaused ?? false;

    public Task WaitWhilePausedAsync(CancellationToken cancellationToken = default)
        => _source?.WaitWhilePausedAsync(cancellationToken) ?? Task.CompletedTask;
}
