namespace PhotoCleaner.Desktop.Services;

/// <summary>
/// Composes an <see cref="AgentStatusSnapshot"/>, fires <see cref="StatusesChanged"/> whenever
/// its data changes, and exposes the pause, behaviour and forget operations.
/// </summary>
public interface IAgentStatusService : IDisposable
{
    /// <summary>
    /// Fired whenever any data shown by <see cref="GetSnapshotAsync"/> changes.
    /// </summary>
    event EventHandler? StatusesChanged;

    /// <summary>
    /// Builds a fresh status snapshot.
    /// </summary>
    Task<AgentStatusSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the global pause toggle.
    /// </summary>
    Task SetPausedAsync(bool paused, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the connection and notification behaviour toggles in one call.
    /// </summary>
    Task SetBehaviourAsync(bool startWithSession, bool notifyOnArrival, bool sortOnArrival, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unregisters a trusted Mobile device.
    /// </summary>
    Task ForgetDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
}
