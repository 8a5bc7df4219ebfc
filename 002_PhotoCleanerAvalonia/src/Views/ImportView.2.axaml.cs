/*
 * Gives the import view a panel template that stacks items vertically, six units apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace PhotoCleaner.Avalonia.Views {
    public partial class ImportView : UserControl {
        /// <summary>
        /// The factory builds a fresh StackPanel each time the template is used.
        /// </summary>
        private static readonly FuncTemplate<Panel?> SpacedStackPanel =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6d });
    }
}
