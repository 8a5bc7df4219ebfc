/*
 * The switch behind PauseToken. Pause and Resume may be called from any thread and repeated
 * freely. While paused, one completion source is held; Resume completes it, releasing every
 * waiter, and its continuations run asynchronously so the caller of Resume is not blocked.
 */
namespace PhotoCleaner.Core.Helpers;

public sealed class PauseTokenSource
{
    private readonly object _gate = new();
    /// <summary>Null while running.</summary>
    private TaskCompletionSource? _resumed;

    public PauseToken Token => new(this);

    public bool IsPaused
    {
        get { lock (_gate) return _resumed is not null; }
    }

    public void Pause()
    {
        lock (_gate)
            _resumed ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource? resumed;
        lock (_gate)
        {
            resumed = _resumed;
            _resumed = null;
        }
        resumed?.TrySetResult();
    }

    internal Task WaitWhilePausedAsync(CancellationToken cancellationToken)
    {
        Task wait;
        lock (_gate)
        {
            if (_resumed is null)
                return Task.CompletedTask;
            wait = _resumed.Task;
        }
        return wait.WaitAsync(cancellationToken);
    }
}
