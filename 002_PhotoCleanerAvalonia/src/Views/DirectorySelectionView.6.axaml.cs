/*
 * Supplies a static factory that builds the items panel for the directory list.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace PhotoCleaner.Avalonia.Views
{
    public partial class DirectorySelectionView : UserControl
    {
        private static Panel BuildDirectoryItemsPanel()
        {
            // A new panel is built on each call, and ClipToBounds hides rows that grow past
            // MaxHeight instead of letting them draw outside.
            var panel = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                MaxHeight = 244d,
                ClipToBounds = true
            };
            return panel;
        }
    }
}
