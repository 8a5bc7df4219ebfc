/*
 * Contract for the receiver phones connect to. It runs on a local address and port, holds the
 * current session token, counts received photos, and raises events across pairing and transfer.
 * Callers start it asynchronously, stop it synchronously and ask it for the QR payload. It is
 * disposable, so its owner must release it when done.
 */
namespace PhotoCleaner.Desktop.Services;

public interface IMobileReceiveService : IDisposable
{
    bool IsRunning { get; }
    string? LocalIpAddress { get; }
    int Port { get; }
    string? SessionToken { get; }
    int ReceivedCount { get; }

    event EventHandler<PhotoReceivedInfo>? PhotoReceived;
    event EventHandler<PhotoTransferStartedInfo>? PhotoTransferStarted;
    event EventHandler<BatchTransferStartedInfo>? BatchTransferStarted;
    event EventHandler<PhotoTransferProgressedInfo>? PhotoTransferProgressed;
    event EventHandler<DeviceConnectingEventArgs>? DeviceConnecting;
    event EventHandler<PairingCodeGeneratedEventArgs>? PairingCodeGenerated;
    event EventHandler<DevicePairedEventArgs>? DevicePaired;
    event EventHandler<DevicePairingRequestEventArgs>? DevicePairingRequested;
    event EventHandler<MobileLibraryRootRequestedEventArgs>? MobileLibraryRootRequested;
    event EventHandler<MobileLibraryCreatedEventArgs>? MobileLibraryCreated;

    Task StartAsync(CancellationToken ct = default);
    void Stop();
    string BuildQrPayload();
}
