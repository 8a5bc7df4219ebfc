/*
 * Loads the page's markup; the carousel, sign-up and texts all come from bindings on the
 * DataContext.
 */
using Avalonia.Controls;

namespace PhotoCleaner.Avalonia.Views;

/// <summary>
/// Mobile Coming Soon pitch page: phone screenshot carousel, store badges, beta sign-up
/// and feature list. Self-contained markup over tokens — no repository access.
/// </summary>
public partial class MobileComingSoonView : UserControl
{
    public MobileComingSoonView()
    {
        // Without this call, the markup's controls are never built and the page stays empty.
        InitializeComponent();
    }
}
