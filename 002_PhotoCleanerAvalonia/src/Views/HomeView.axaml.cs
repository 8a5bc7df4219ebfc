/*
 * Code-behind for the home page that turns a pointer press on the photos, videos or libraries card
 * into the matching navigation command of the HomeViewModel set as DataContext; the years card has
 * no handler.
 */
using Avalonia.Input;
using Avalonia.Controls;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

// The photo, video and library cards navigate when pressed anywhere on the card.
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// If DataContext is not a HomeViewModel, the cast yields null and the press does nothing.
    /// </summary>
    private void OnPhotosCardPressed(object? sender, PointerPressedEventArgs e) =>
        Execute((DataContext as HomeViewModel)?.NavigateToPhotosCommand);

    private void OnVideosCardPressed(object? sender, PointerPressedEventArgs e) =>
        Execute((DataContext as HomeViewModel)?.NavigateToVideosCommand);

    private void OnLibrariesCardPressed(object? sender, PointerPressedEventArgs e) =>
        Execute((DataContext as HomeViewModel)?.NavigateToLibrariesCommand);

    private static void Execute(System.Windows.Input.ICommand? command)
    {
        // CanExecute is checked first, so a press on a card whose command is disabled is ignored.
        if (command is not null && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }
}
