/*
 * Code-behind for a user control that loads its markup layout and can build new vertically stacked
 * panels.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PhotoCleaner.Abstractions.ReceiveFile;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Shared.Resources;
using PhotoCleaner.Shared.ViewModels;
using PhotoCleaner.Shared.ViewModels.Base;
using PhotoCleaner.Shared.ViewModels.Desktop;

namespace PhotoCleaner.Avalonia.Views
{
    public partial class MobileReceiveView : UserControl
    {
        public MobileReceiveView()
        {
            // Loads the markup-defined content; named child controls exist only after this call.
            InitializeComponent();
        }

        /// <summary>
        /// Each call returns a new panel, so no instance is shared between parents.
        /// </summary>
        private static StackPanel BuildSpacedPanel()
        {
            return new StackPanel
            {
                Spacing = 10d
            };
        }
    }
}
