/*
 * Code-behind for the about page: loads its markup, then gives it a new AboutViewModel to bind
 * against.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Markdig;
using PhotoCleaner.Logging;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class AboutView : UserControl
{
    private static readonly Action<object> Log = Logger.Create("AboutView");

    public AboutView()
    {
        InitializeComponent();
        // Assigned after InitializeComponent, so the loaded markup's bindings resolve against this
        // model.
        DataContext = new AboutViewModel();
    }
}
