/*
 * Switches the report's middle grid between side-by-side and stacked layouts as the width crosses
 * 1000, and records Shift on every pointer press for the verification list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class SummaryReportView : UserControl
{
    private const double NarrowBreakpoint = 1000;
    /// <summary>
    /// Starts false, so widths above 1000 leave the markup's own layout untouched.
    /// </summary>
    private bool _narrow;

    public SummaryReportView()
    {
        InitializeComponent();

        // metadata range SHIFT records on the way down: extend vs replace
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Tunnel and handledEventsToo set the flag before children act, even on handled
            // presses.
            if (DataContext is SummaryReportViewModel vm)
                vm.Verification.RangeSelectModifier = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var narrow = e.NewSize.Width <= NarrowBreakpoint;
        // Rebuilds only when crossing the breakpoint.
        if (narrow == _narrow) return;
        _narrow = narrow;

        ReportMidGrid.ColumnDefinitions = narrow
            ? new ColumnDefinitions("*")
            : new ColumnDefinitions("*,16,400");

        ReportMidGrid.RowDefinitions = narrow
            ? new RowDefinitions("Auto,16,Auto")
            : new RowDefinitions("Auto");

        // At width 900, the chart moves to column 0, row 2, below a 16-pixel spacer.
        Grid.SetColumn(ReportChartCard, narrow ? 0 : 2);
        Grid.SetRow(ReportChartCard, narrow ? 2 : 0);
    }
}
