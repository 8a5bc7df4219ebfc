/*
 * Creates the import view, whose whole layout and item templates come from its markup, loaded when
 * it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using PhotoCleaner.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;

namespace PhotoCleaner.Avalonia.Views;

public partial class ImportView : UserControl
{
    public ImportView()
    {
        // Without this load the control has no children, because nothing else creates them.
        AvaloniaXamlLoader.Load(this);
    }
}
