/*
 * Lets callers close a dialog through a handle even before its window exists, and replays such an
 * early close when the window is attached.
 */
using Avalonia.Controls;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Bridges the <see cref="IDialogHandle"/> contract onto the dialog's concrete
/// <c>Window</c>. A <c>Close()</c> that arrives before the window is installed
/// is remembered and applied when the window is set.
/// </summary>
internal sealed class DialogHandle : IDialogHandle
{
    private Window? _window;
    private bool _closePending;

    /// <summary>
    /// Returns false when a pending close was applied here, so the caller knows the window is
    /// already closed; true means it stays open.
    /// </summary>
    public bool SetWindow(Window window)
    {
        _window = window;
        if (_closePending)
        {
            _closePending = false;
            _window.Close();
            return false;
        }

        return true;
    }

    public void Close()
    {
        if (_window is null)
        {
            // The window is not installed yet — remember the request and close
            // the moment the window lands.
            _closePending = true;
            // Repeated early calls only keep the flag set, so the window is closed once.
            return;
        }

        _window.Close();
    }
}
