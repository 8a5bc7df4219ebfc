/*
 * One synchronous call; callers get a fresh NetworkHealthStatus each time they ask.
 */
namespace PhotoCleaner.Desktop.Services;

/// <summary>
/// Probes the host machine's network state on demand.
/// </summary>
public interface INetworkHealthService
{
    NetworkHealthStatus CheckHealth();
}
