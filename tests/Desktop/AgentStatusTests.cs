/*
 * The agent snapshot, through the services as AddDesktopCommonServices registers them: a device
 * paired and a file received the way the receiver records them show up in it, each change
 * raises StatusesChanged, and forgetting the device drops it with its transfer history.
 */
using PhotoCleaner.Desktop.DependencyInjection;
using PhotoCleaner.Desktop.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using SkiaSharp;

namespace Selletix.Tests.Desktop;

/// <summary>
/// One test drives the agent status service through the device registry, the recent-sync log and
/// the mobile history. It counts StatusesChanged raised while a device is paired, a file is
/// recorded and the agent is paused. It then reads the snapshot's devices, photo counts, recent
/// transfer, destination and state flags, and checks that forgetting the device clears both its
/// pairing and its imported asset history.
/// </summary>
public class AgentStatusTests
{
    [Fact]
    public async Task Snapshot_reflects_a_paired_device_and_a_received_file()
    {
        using var host = new CoreHost(s => s.AddDesktopCommonServices());
        var library = host.Get<ILibraryService>().AddOrGet(host.Path("library"), out _);
        var agent = host.Get<IAgentStatusService>();
        var changes = 0;
        agent.StatusesChanged += (_, _) => changes++;

        await host.Get<IDeviceRegistryService>().RegisterOrUpdateAsync("phone-1", "Test phone", "android");
        var photo = TestMedia.Jpeg(host.Path("library", "2024", "05", "a.jpg"), SKColors.Red);
        // Records the photo the way the receiver does, tied to the device and the library id; the
        // empty argument is passed as it stands.
        host.Get<IRecentSyncService>().Record(photo, "a.jpg", "", "phone-1", new FileInfo(photo).Length, library.Id);
        // Only one change is counted across the registration and the record.
        Assert.Equal(1, changes);
        await agent.SetPausedAsync(true);
        Assert.Equal(2, changes);

        var snapshot = await agent.GetSnapshotAsync();
        Assert.Equal("phone-1", Assert.Single(snapshot.PairedDevices).DeviceId);
        // One photo today and one this month, both from the single record.
        Assert.Equal((1, 1), (snapshot.PhotosToday, snapshot.PhotosThisMonth));
        Assert.NotNull(snapshot.LastTransferUtc);
        var transfer = Assert.Single(snapshot.RecentTransfers);
        Assert.Equal(("Test phone", AgentJobState.Completed, 1), (transfer.Title, transfer.State, transfer.FileCount));
        Assert.Equal(library.DirectoryPath, snapshot.DestinationPath);
        // Free space of the destination drive must be read as a positive number.
        Assert.True(snapshot.DestinationFreeBytes > 0);
        Assert.True(snapshot.IsPaused);
        Assert.False(snapshot.IsRunning);

        var history = host.Get<IMobileHistoryService>();
        // Gives the device an import history so the check after ForgetDeviceAsync shows that
        // history is dropped too.
        await history.RecordImportAsync("phone-1", "asset-1", "a.jpg", DateTime.Today);
        await agent.ForgetDeviceAsync("phone-1");
        Assert.Empty((await agent.GetSnapshotAsync()).PairedDevices);
        Assert.Empty(history.GetImportedAssetIds("phone-1"));
    }
}
