/*
 * Code-behind for the report view; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace PhotoCleaner.Avalonia.Views;

public partial class SummaryReportView : UserControl
{
    public SummaryReportView()
    {
        InitializeComponent();
    }
}
