/*
 * Declares the message filter choices and the states the mobile-link view can render.
 */
namespace PhotoCleaner.Avalonia.ViewModels;

public enum MessageFilter { All, Unread, Read }

/// <summary>Which state the mobile-link view renders.</summary>
public enum MobileViewState
{
    Idle,
    WaitingForScan,
    ConnectionRequest,
    Syncing,
    Summary,
}
