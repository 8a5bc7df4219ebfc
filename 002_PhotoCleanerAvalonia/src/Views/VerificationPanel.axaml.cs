/*
 * The copy-verification panel of the main window. Its tiles are built in code by the report
 * page's tile builder (SummaryReportView.3), and a press with Shift held makes the next tile
 * toggle extend the selection as a range.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class VerificationPanel : UserControl
{
    public VerificationPanel()
    {
        InitializeComponent();
        TilesItems.ItemTemplate = new FuncDataTemplate<VerificationTileViewModel>((_, _) => SummaryReportView.BuildVerificationTile());

        // Tunnel and handledEventsToo set the flag before the tile's button runs its command.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (DataContext is ImportVerificationCoordinator verification)
                verification.RangeSelectModifier = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }
}
