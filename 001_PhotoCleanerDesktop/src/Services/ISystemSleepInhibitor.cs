/*
 * Two calls bracket active ingest work: Acquire when it starts, Release when it ends.
 */
namespace PhotoCleaner.Desktop.Services;

/// <summary>
/// Keeps the host machine awake while it is actively ingesting Mobile photos, then lets the OS
/// sleep again once the queue drains.
/// </summary>
public interface ISystemSleepInhibitor
{
    void Acquire();
    void Release();
}
