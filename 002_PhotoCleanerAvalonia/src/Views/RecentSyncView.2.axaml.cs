/*
 * Items panel of the sessions list: sessions stacked 28 units apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace PhotoCleaner.Avalonia.Views;

public partial class RecentSyncView : UserControl
{
    /// <summary>
    /// Static, so all instances share one factory, but each build yields a new StackPanel spaced 28
    /// units.
    /// </summary>
    private static readonly ITemplate<Panel?> SpacedPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 28 });
}
