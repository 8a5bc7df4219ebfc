/*
 * Wraps one paired phone's DeviceInfo as a list row with an inline rename editor and a forget
 * action. The constructor copies the device fields once and builds four commands. Renaming and
 * forgetting are passed to callbacks from the owner, keyed by DeviceId. Editing state lives only
 * in IsEditing and EditName, which the start, save and cancel commands switch.
 */
using System;
using System.Threading.Tasks;
using PhotoCleaner.Desktop.Services;

namespace PhotoCleaner.Avalonia.ViewModels;

public class DeviceItemViewModel : BaseViewModel
{
    private readonly Func<string, string, Task> _renameCallback;
    private readonly Func<string, Task> _forgetCallback;

    public DeviceItemViewModel(
        DeviceInfo device,
        Func<string, string, Task> renameCallback,
        Func<string, Task> forgetCallback)
    {
        _renameCallback = renameCallback;
        _forgetCallback = forgetCallback;

        DeviceId = device.DeviceId;
        DisplayName = device.DisplayName;
        MobileOs = device.MobileOs;
        // Formatted once, in the machine's local time zone; the row keeps this text for its whole
        // life.
        LastSeenFormatted = device.LastSeenAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm");

        _editName = device.DisplayName;

        StartEditCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            // The edit buffer is reset from DisplayName on every start, so text typed before a
            // cancel does not carry over.
            EditName = DisplayName;
            IsEditing = true;
        });

        SaveEditCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(async () =>
        {
            // The callback is awaited before leaving edit mode, so if it throws, the row stays in
            // edit mode. DisplayName is get-only and is not changed here.
            await _renameCallback(DeviceId, EditName);
            IsEditing = false;
        });

        CancelEditCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            IsEditing = false;
        });

        ForgetCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(async () =>
        {
            await _forgetCallback(DeviceId);
        });
    }

    public string DeviceId { get; }
    public string DisplayName { get; }
    public string MobileOs { get; }
    public string LastSeenFormatted { get; }

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    private string? _editName;
    public string? EditName
    {
        get => _editName;
        set => SetProperty(ref _editName, value);
    }

    public bool IsIos => MobileOs == "ios";
    public bool IsAndroid => MobileOs == "android";
    /// <summary>
    /// Matching is exact and case-sensitive, so "iOS" or a null value counts as other.
    /// </summary>
    public bool IsOther => MobileOs is not "ios" and not "android";

    public System.Windows.Input.ICommand StartEditCommand { get; }
    public System.Windows.Input.ICommand SaveEditCommand { get; }
    public System.Windows.Input.ICommand CancelEditCommand { get; }
    public System.Windows.Input.ICommand ForgetCommand { get; }
}
