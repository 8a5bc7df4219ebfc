using System.Threading.Tasks;

namespace PhotoCleaner.Desktop.Services
{
    /// <summary>
    /// Event payload fired when a device connects to this desktop.
    /// Subscribe to <see cref="ConnectionHostServiceProvider.DeviceConnecting"/> and call <c>Accepted.TrySetResult(bool)</c> to accept or reject.
    /// </summary>
    public record DeviceConnectingEventArgs(string DeviceId, string DeviceName, string MobileOs, TaskCompletionSource<bool> Accepted);
}
