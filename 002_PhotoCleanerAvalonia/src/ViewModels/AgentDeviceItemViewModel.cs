/*
 * One paired phone in the agent screen's device list: its id, display name, a meta line (when it
 * was last seen and its mobile OS) and a forget command. Forgetting is handed to the owner's
 * callback with this row, so the owner confirms, calls the agent and removes the row. The meta line
 * is recomputed on every read and raised again when the UI language changes.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Desktop.Services;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoCleaner.Avalonia.ViewModels;

public sealed class AgentDeviceItemViewModel : BaseViewModel
{
    private readonly DeviceInfo _device;

    public AgentDeviceItemViewModel(DeviceInfo device, Func<AgentDeviceItemViewModel, Task> forget)
    {
        _device = device;
        ForgetCommand = new AsyncRelayCommand(() => forget(this));
        // The meta line holds localized words, so a language switch re-announces it.
        LocalizationManager.Instance.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Meta));
    }

    public string DeviceId => _device.DeviceId;

    /// <summary>The stored name, or "Mobile" plus the start of the id when none was given.</summary>
    public string Name => _device.DisplayName;

    /// <summary>
    /// The AgentIDevMeta template with {0} = when the device was last seen and {1} = its mobile
    /// OS ("iOS", "Android", or the stored value in capitals; empty when unknown).
    /// </summary>
    public string Meta => string.Format(
        Loc.AgentIDevMeta,
        RelativeTimeFormatter.FormatAgo(_device.LastSeenAt.UtcDateTime),
        OsText);

    public ICommand ForgetCommand { get; }

    private string OsText => _device.MobileOs switch
    {
        "ios" => "iOS",
        "android" => "Android",
        { } other => other.ToUpperInvariant(),
        null => string.Empty
    };
}
