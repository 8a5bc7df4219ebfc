/*
 * Code-behind that only loads the import screen's markup; the markup's two stages show or hide
 * through view-model bindings.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class ImportView : UserControl
{
    public ImportView()
    {
        // Builds the controls from the markup, so the named grids and bindings exist.
        InitializeComponent();
    }
}
