/*
 * Code-behind for the messages list: tapping a row flips that row's expanded state, unless the tap
 * landed inside a button.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class MessagesView : UserControl
{
    private static Action<object>? Log;

    public MessagesView()
    {
        InitializeComponent();
    }

    private void OnMessageRowTapped(object? sender, TappedEventArgs e)
    {
        // Ignore taps that landed on a button — it has its own command.
        if (e.Source is global::Avalonia.Visual visual && visual.FindAncestorOfType<Button>() is not null)
            return;

        // Only a Border whose DataContext is a MessageItemViewModel reacts, so each tap toggles
        // just that row; any other sender or context is ignored.
        if (sender is Border border && border.DataContext is MessageItemViewModel item)
            item.IsExpanded = !item.IsExpanded;
    }
}
