/*
 * Rearranges the bottom grid into a stacked or a side-by-side layout when the control's width
 * crosses the breakpoint, and gives the lists their code-built templates: the library rows
 * (.3 BuildLibraryOption), the recent-folder panel (.6) and the year bars (.8).
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class DirectorySelectionView : UserControl
{
    private const double NarrowBreakpoint = 1000;
    /// <summary>
    /// Starts false, so a first wide size returns early and keeps the layout from the markup.
    /// </summary>
    private bool _narrow;

    public DirectorySelectionView()
    {
        InitializeComponent();
        LibraryList.ItemTemplate = new FuncDataTemplate<LibraryPickerItemViewModel>((_, _) => BuildLibraryOption());
        SourceLibraryList.ItemTemplate = new FuncDataTemplate<LibraryPickerItemViewModel>((_, _) => BuildLibraryOption());
        RecentList.ItemsPanel = new FuncTemplate<Panel?>(BuildDirectoryItemsPanel);
        YearBarsItems.ItemsPanel = CreateBarsPanelTemplate();
        YearBarsItems.ItemTemplate = CreateBarTemplate();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A width of exactly 1000 counts as narrow.
        bool narrow = e.NewSize.Width <= NarrowBreakpoint;
        if (narrow == _narrow) return;
        _narrow = narrow;

        SyncBottomGrid.ColumnDefinitions = narrow
            ? new ColumnDefinitions("*")
            : new ColumnDefinitions("*,16,400");
        SyncBottomGrid.RowDefinitions = narrow
            ? new RowDefinitions("Auto,16,Auto")
            : new RowDefinitions("Auto");

        // Narrow stacks the card in row 2 below the gap row; wide puts it in column 2.
        Grid.SetColumn(SyncChartCard, narrow ? 0 : 2);
        Grid.SetRow(SyncChartCard, narrow ? 2 : 0);
    }
}
