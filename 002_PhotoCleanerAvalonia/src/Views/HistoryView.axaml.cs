/*
 * Handles row input for the history list: one press toggles that row's selection, a double-tap
 * asks the page's HistoryViewModel to open that run, and presses on a row's checkbox are ignored.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // Double-press is handled by OnRowDoubleTapped.
        if (e.ClickCount > 1) return;
        // The checkbox already flips IsSelected through its binding, so toggling here as well
        // would cancel the checkbox's own change.
        if (e.Source is CheckBox || (e.Source as Control)?.FindAncestorOfType<CheckBox>() != null)
            return;
        if ((sender as Control)?.DataContext is HistoryItemViewModel item)
            item.IsSelected = !item.IsSelected;
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is CheckBox || (e.Source as Control)?.FindAncestorOfType<CheckBox>() != null)
            return;
        if ((sender as Control)?.DataContext is HistoryItemViewModel item &&
            DataContext is HistoryViewModel vm)
        {
            vm.OpenHistory(item);
        }
    }
}
