/*
 * What the agent screen shows, read in one piece: running state, the behaviour toggles, today's
 * and this month's counts, paired devices, the destination library and its free space, and the
 * recent transfers, each a group of files one device sent in a row.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Desktop.Services;

public sealed record AgentStatusSnapshot
{
    public bool IsRunning { get; init; }
    public DateTime? RunningSinceUtc { get; init; }
    public bool IsPaused { get; init; }
    public bool StartWithSession { get; init; }
    public bool NotifyOnArrival { get; init; }
    public bool SortOnArrival { get; init; }
    public int PhotosToday { get; init; }
    public int PhotosThisMonth { get; init; }
    public DateTime? LastTransferUtc { get; init; }
    public IReadOnlyList<DeviceInfo> PairedDevices { get; init; } = [];
    /// <summary>Null when unknown.</summary>
    public string? InstalledVersion { get; init; }
    /// <summary>Empty when no library is known.</summary>
    public string DestinationPath { get; init; } = string.Empty;
    public long? DestinationFreeBytes { get; init; }
    /// <summary>Newest first.</summary>
    public IReadOnlyList<AgentTransferRecord> RecentTransfers { get; init; } = [];
}

/// <summary>One transfer: <paramref name="UpdatedUtc"/> is when its last file arrived.</summary>
public sealed record AgentTransferRecord(string? Title, AgentJobState State, int FileCount, DateTime UpdatedUtc);
