/*
 * Builds the agent screen's snapshot from what this program holds, since the agent program itself
 * is not part of it: the agent settings (AppSettings keys 13-17), the device registry, the log of
 * files received from phones and the default library. What only a running agent could report (its
 * process, start time and version) stays false or null. StatusesChanged follows the change events
 * of the settings, the log and the libraries, and every change made through this service.
 */
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Services;

namespace PhotoCleaner.Desktop.Services;

public sealed class AgentStatusService : IAgentStatusService
{
    /// <summary>Files from one device further apart than this belong to separate transfers.</summary>
    private static readonly TimeSpan TransferGap = TimeSpan.FromMinutes(10);
    private const int MaxTransfers = 10;

    private readonly IDirectoryConfigService _config;
    private readonly IDeviceRegistryService _registry;
    private readonly IRecentSyncService _recentSync;
    private readonly ILibraryService _libraries;
    private readonly IMobileHistoryService _mobileHistory;

    public event EventHandler? StatusesChanged;

    public AgentStatusService(IDirectoryConfigService config, IDeviceRegistryService registry,
        IRecentSyncService recentSync, ILibraryService libraries, IMobileHistoryService mobileHistory)
    {
        _config = config;
        _registry = registry;
        _recentSync = recentSync;
        _libraries = libraries;
        _mobileHistory = mobileHistory;
        // The registry has no change event; the forget below raises its own.
        _config.ConfigurationChanged += OnSourceChanged;
        _recentSync.Changed += OnSourceChanged;
        _libraries.Changed += OnSourceChanged;
    }

    public Task<AgentStatusSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var settings = _config.GetApplicationSettings();
        // The agent receives phone files only, so files logged by imports or organizing are left out.
        var received = _recentSync.GetSince(DateTime.MinValue)
            .Where(e => SyncedPhotoSource.Normalize(e.Source) == SyncedPhotoSource.Mobile)
            .ToList();
        var today = DateTime.Today;
        var todayUtc = today.ToUniversalTime();
        var monthUtc = today.AddDays(1 - today.Day).ToUniversalTime();
        var destination = _libraries.DefaultLibrary?.DirectoryPath ?? string.Empty;

        return Task.FromResult(new AgentStatusSnapshot
        {
            IsPaused = settings.AgentReceivingPaused,
            StartWithSession = settings.AgentAutoStartEnabled,
            NotifyOnArrival = settings.AgentNotifyOnArrival,
            SortOnArrival = settings.AgentSortOnArrival,
            PhotosToday = received.Count(e => e.ReceivedAtUtc >= todayUtc),
            PhotosThisMonth = received.Count(e => e.ReceivedAtUtc >= monthUtc),
            LastTransferUtc = received.Count > 0 ? received[0].ReceivedAtUtc : null,
            PairedDevices = _registry.GetAllDevices(),
            DestinationPath = destination,
            DestinationFreeBytes = FreeBytes(destination),
            RecentTransfers = GroupTransfers(received),
        });
    }

    public Task SetPausedAsync(bool paused, CancellationToken cancellationToken = default) =>
        SaveSettings(s => s.AgentReceivingPaused = paused);

    public Task SetBehaviourAsync(bool startWithSession, bool notifyOnArrival, bool sortOnArrival,
        CancellationToken cancellationToken = default) =>
        SaveSettings(s =>
        {
            s.AgentAutoStartEnabled = startWithSession;
            s.AgentNotifyOnArrival = notifyOnArrival;
            s.AgentSortOnArrival = sortOnArrival;
        });

    public async Task ForgetDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        // As the Mobile page forgets a device: its transfer history first, then its record.
        await _mobileHistory.DeleteHistoryAsync(deviceId);
        await _registry.DeleteDeviceAsync(deviceId);
        OnSourceChanged(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _config.ConfigurationChanged -= OnSourceChanged;
        _recentSync.Changed -= OnSourceChanged;
        _libraries.Changed -= OnSourceChanged;
    }

    /// <summary>SaveApplicationSettings raises no event of its own, so this one does.</summary>
    private Task SaveSettings(Action<AppSettings> change)
    {
        var settings = _config.GetApplicationSettings();
        change(settings);
        _config.SaveApplicationSettings(settings);
        OnSourceChanged(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    private void OnSourceChanged(object? sender, EventArgs e) => StatusesChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Walks the newest-first log and starts a new transfer at each change of device or gap longer
    /// than <see cref="TransferGap"/>; every logged file has landed, so each transfer is completed.
    /// </summary>
    private List<AgentTransferRecord> GroupTransfers(List<SyncedPhotoEntry> newestFirst)
    {
        var records = new List<AgentTransferRecord>();
        for (var i = 0; i < newestFirst.Count && records.Count < MaxTransfers;)
        {
            var last = newestFirst[i];
            var next = i + 1;
            while (next < newestFirst.Count && newestFirst[next].DeviceId == last.DeviceId
                   && newestFirst[next - 1].ReceivedAtUtc - newestFirst[next].ReceivedAtUtc <= TransferGap)
                next++;
            records.Add(new AgentTransferRecord(_registry.GetDisplayName(last.DeviceId),
                AgentJobState.Completed, next - i, last.ReceivedAtUtc));
            i = next;
        }
        return records;
    }

    /// <summary>
    /// Windows reads the drive by its root; elsewhere any existing path names its file system.
    /// Null when there is no path or the drive cannot be read (a missing folder, a network share).
    /// </summary>
    private static long? FreeBytes(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var full = Path.GetFullPath(path);
            return new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(full)! : full).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
