/*
 * The dialogs the view models open: messages, confirmations, list and language pickers, the
 * device identity and terms dialogs, and the native file and folder pickers. DialogService draws
 * them over the main window.
 */
namespace PhotoCleaner.Avalonia.Services;

public interface IDialogService
{
    void ShowMessage(string message, string title = "Information", string buttonText = "OK");
    IDialogHandle ShowStickyMessage(string message, string title = "Information");
    void ShowError(string message, string title = "Error");
    bool ShowConfirmation(string message, string title = "Confirmation");
    Task<bool> ShowConfirmationAsync(string message, string title = "Confirmation");
    Task<string?> BrowseFolderAsync(string title = "Select a folder");
    Task<IReadOnlyList<string>> PickMediaFilesAsync(string title = "Choose files");
    Task<IReadOnlyList<string>> PickFoldersAsync(string title = "Choose folders");
    Task<Stream?> OpenSaveFileStreamAsync(string suggestedFileName);
    int ShowListSelection(string title, List<string> items, string? message = null);
    Task DisplayMessageAsync(string title, string message);
    Task<int> ShowListSelectionAsync(string title, List<string> items, string? message = null);
    Task<DeviceIdentityResult?> ShowDeviceIdentityDialogAsync(
        string title, string message, string newDeviceOptionLabel, string suggestedName,
        List<(string Id, string Name)> existingDevices);
    Task<string?> ShowLanguagePickerAsync();
    Task<bool> ShowTermsOfServiceAsync(string termsUrl, string termsVersion);
}

/// <summary>A dialog left open by its opener, who closes it.</summary>
public interface IDialogHandle
{
    void Close();
}
