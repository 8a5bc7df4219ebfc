/*
 * Tracks the row model taken from DataContext and calls Deactivate on the old one whenever it is
 * swapped out or the control is detached.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Controls;

public partial class LibraryPhotoRowControl : UserControl
{
    private LibraryPhotoRowViewModel? _row;

    public LibraryPhotoRowControl()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => ReplaceRow(DataContext as LibraryPhotoRowViewModel);
        DetachedFromVisualTree += (_, _) => ReplaceRow(null);
        AttachedToVisualTree += (_, _) => ReplaceRow(DataContext as LibraryPhotoRowViewModel);
    }

    private void ReplaceRow(LibraryPhotoRowViewModel? next)
    {
        // When the instance is unchanged, return early so that a row still being shown is not
        // deactivated.
        if (ReferenceEquals(_row, next))
            return;

        _row?.Deactivate();
        _row = next;
    }
}
