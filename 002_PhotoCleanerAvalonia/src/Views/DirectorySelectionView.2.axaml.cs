/*
 * Backs a markup-built control; the helper returns a new, unshared panel on every call.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PhotoCleaner.Avalonia.Views;

public partial class DirectorySelectionView : UserControl
{
    public DirectorySelectionView()
    {
        // Loads the markup; child controls don't exist until this runs.
        InitializeComponent();
    }

    private static StackPanel CreateEntryPanel()
    {
        return new StackPanel
        {
            Spacing = 2d
        };
    }
}
