/*
 * Avalonia user control code-behind whose only work is building its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PhotoCleaner.Avalonia.Views;

public partial class AgentInstalledView : UserControl
{
    public AgentInstalledView()
    {
        // Must run in the constructor, before anything touches the control tree.
        InitializeComponent();
    }
}
