/*
 * Builds the folder statistics user control by filling this instance with the layout described in
 * its matching markup, through Avalonia's runtime loader.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PhotoCleaner.Avalonia.Controls;
using PhotoCleaner.Avalonia.FirstUse;
using PhotoCleaner.Avalonia.Pages;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.Settings;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Common.Desktop;
using PhotoCleaner.Core;
using PhotoCleaner.Shared.Interfaces;
using PhotoCleaner.Shared.Models;
#nullable enable
namespace PhotoCleaner.Avalonia.Views;

public partial class DirectoryStatisticsView : UserControl
{
    /// <summary>
    /// Load applies the markup matched to this type onto this existing instance instead of creating
    /// a new control, so any elements defined there exist only after this call.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
