/*
 * Loads the import screen's markup, whose controls all bind to ImportViewModel, so the view itself
 * holds no logic.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Core.Services;
using PhotoCleaner.Shared.Configuration;
using PhotoCleaner.Desktop.Common;

namespace PhotoCleaner.Avalonia.Views;

public partial class ImportView : UserControl
{
    public ImportView()
    {
        // Builds the control tree from the markup, so no named control exists before this call.
        InitializeComponent();
    }
}
