/*
 * Routes row double-taps to the tapped row's view model, keeping rename logic in that view model's
 * command. The page is built in code: the constructor and layout are in .2, the row in .4.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class DirectoryStatisticsView : UserControl
{
    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The row is read from the sender's DataContext, so taps on controls not bound to a
        // LibraryRowViewModel do nothing.
        if (sender is Control control &&
            control.DataContext is LibraryRowViewModel row &&
            !row.IsRenaming)
        {
            row.StartRenameCommand.Execute(null);
        }
    }
}
