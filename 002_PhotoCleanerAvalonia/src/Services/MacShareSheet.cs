/*
 * Opens the macOS system share picker for one file by sending Objective-C messages through
 * objc_msgSend with hand-declared signatures. ShareFile checks the platform and the file, finds
 * the main window's native content view, and runs ShowPicker on the UI thread, posting to it when
 * called from another thread. ShowPicker wraps the path in an NSURL inside a one-item NSArray and
 * builds the picker. It anchors the picker to a point on the view's bottom edge and keeps the
 * latest picker in a static field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System.Runtime.InteropServices;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Shows the native macOS share sheet (NSSharingServicePicker) for a file,
/// offering AirDrop, Messages, Mail, Save to Photos, etc. through the system
/// picker. Calls the Objective-C runtime directly, so no native bridge library
/// needs to be built or shipped.
/// </summary>
internal static class MacShareSheet
{
    /// <summary>
    /// The field order and double width must match the four-double rect AppKit expects, because the
    /// struct is passed and returned by value through objc_msgSend.
    /// </summary>
    private struct NSRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
    }

    /// <summary>
    /// The same objc_msgSend entry point is declared with this exact argument shape, so the
    /// marshaller passes the rect by value followed by the view and edge.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendRectViewEdge(IntPtr receiver, IntPtr selector, NSRect rect, IntPtr view, nint edge);

    /// <summary>
    /// A separate declaration is needed because this call returns a struct, which the plain
    /// pointer-returning sends cannot.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern NSRect SendRectReturn(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// On x86_64 a rect this large is returned through a hidden pointer, which needs the stret entry point.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend_stret")]
    private static extern NSRect SendRectReturnStret(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Holds the picker made by alloc/initWithItems:, which the code owns, so it stays alive while
    /// on screen; it is released only when the next share replaces it.
    /// </summary>
    private static IntPtr _activePicker;

    /// <summary>
    /// Returns true once the picker is shown or queued, not when the user finishes sharing. It
    /// returns false off macOS, for a blank or missing file, when no view is found, or on any
    /// exception.
    /// </summary>
    public static bool ShareFile(string filePath)
    {
        try
        {
            if (!OperatingSystem.IsMacOS() || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return false;

            IntPtr view = GetMainWindowContentView();
            if (view == IntPtr.Zero)
                return false;

            // Native AppKit calls must run on the main thread (Avalonia's UI thread).
            if (Dispatcher.UIThread.CheckAccess())
                ShowPicker(filePath, view);
            else
                Dispatcher.UIThread.Post(() => ShowPicker(filePath, view));

            return true;
        }
        catch { return false; }
    }

    private static void ShowPicker(string filePath, IntPtr view)
    {
        try
        {
            // The pool drains the NSString, NSURL and NSArray made here, which are autoreleased.
            // The picker comes from alloc/init, so the pool does not drain it.
            using var pool = new MacObjC.AutoreleasePool();

            IntPtr url = MacObjC.Send(MacObjC.Class("NSURL"), MacObjC.Sel("fileURLWithPath:"), MacObjC.NSString(filePath));
            if (url == IntPtr.Zero) return;

            IntPtr array = MacObjC.Send(MacObjC.Class("NSArray"), MacObjC.Sel("arrayWithObject:"), url);
            IntPtr picker = MacObjC.Send(MacObjC.Send(MacObjC.Class("NSSharingServicePicker"), MacObjC.Sel("alloc")),
                MacObjC.Sel("initWithItems:"), array);
            if (picker == IntPtr.Zero) return;

            // The previous picker is released before the new one is stored, so at most one picker
            // is ever retained.
            if (_activePicker != IntPtr.Zero)
                MacObjC.Send(_activePicker, MacObjC.Sel("release"));
            _activePicker = picker;

            // A 400×300 fallback is used when the object cannot answer bounds, which can happen
            // when the window itself is returned instead of a content view.
            NSRect bounds = RespondsTo(view, "bounds")
                ? (RuntimeInformation.ProcessArchitecture == Architecture.X64
                    ? SendRectReturnStret(view, MacObjC.Sel("bounds"))
                    : SendRectReturn(view, MacObjC.Sel("bounds")))
                : new NSRect { Width = 400, Height = 300 };
            // This is a 1×1 rect at the horizontal centre of the bottom edge; for a view 800 wide,
            // X is 400.
            var anchor = new NSRect
            {
                X = bounds.Width / 2.0,
                Y = 0,
                Width = 1,
                Height = 1
            };

            SendRectViewEdge(picker, MacObjC.Sel("showRelativeToRect:ofView:preferredEdge:"),
                anchor, view, 1 /* NSRectEdgeMinY */);
        }
        catch { }
    }

    /// <summary>
    /// Returns the NSWindow's contentView, or the window handle itself if there is no contentView.
    /// It returns zero outside a classic desktop lifetime or when the main window has no platform
    /// handle.
    /// </summary>
    private static IntPtr GetMainWindowContentView()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return IntPtr.Zero;

        var window = desktop.MainWindow;
        IntPtr nsWindow = (window as TopLevel)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (nsWindow == IntPtr.Zero)
            return IntPtr.Zero;

        if (RespondsTo(nsWindow, "contentView"))
        {
            IntPtr contentView = MacObjC.Send(nsWindow, MacObjC.Sel("contentView"));
            if (contentView != IntPtr.Zero) return contentView;
        }
        return nsWindow;
    }

    /// <summary>
    /// Guards selectors before they are sent, so an object without them is skipped rather than sent
    /// a message it cannot answer.
    /// </summary>
    private static bool RespondsTo(IntPtr obj, string selector)
        => MacObjC.SendBool(obj, MacObjC.Sel("respondsToSelector:"), MacObjC.Sel(selector));
}
