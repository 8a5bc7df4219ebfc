/*
 * Code-behind that loads the control's markup when the control is constructed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace PhotoCleaner.Avalonia.Views;

public partial class RecentSyncView : UserControl
{
    /// <summary>
    /// Static, so all instances share one factory, but each build yields a new StackPanel spaced 28
    /// units.
    /// </summary>
    private static readonly ITemplate<Panel?> SpacedPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 28 });

    public RecentSyncView()
    {
        InitializeComponent();
    }
}
