/*
 * Switches the share page between two layouts at a width of 1100: side by side, or the QR card
 * stacked below the sharing options. Also selects the whole link when its box gains focus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace PhotoCleaner.Avalonia.Views;

public partial class ShareView : UserControl
{
    private const double NarrowBreakpoint = 1100;
    /// <summary>
    /// Starts false to match the markup's wide layout, so a width of 1100 or less causes the first
    /// rebuild.
    /// </summary>
    private bool _narrow;

    public ShareView()
    {
        InitializeComponent();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        bool narrow = e.NewSize.Width <= NarrowBreakpoint;
        // Rebuild only when the width crosses the breakpoint, not on every resize.
        if (narrow == _narrow) return;
        _narrow = narrow;

        ShareLayout.ColumnDefinitions = narrow
            ? new ColumnDefinitions("*")
            : new ColumnDefinitions("*,300");
        Grid.SetColumn(QrCard, narrow ? 0 : 1);
        Grid.SetRow(QrCard, narrow ? 1 : 0);
        QrCard.Margin = narrow ? new Thickness(0, 20, 0, 0) : new Thickness(20, 0, 0, 0);
    }

    private void OnLinkGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is TextBox tb) tb.SelectAll();
    }
}
