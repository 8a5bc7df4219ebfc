/*
 * Supplies shared, static templates for the library screen: a load-more button, photo rows,
 * filmstrip items and a horizontal filmstrip panel. Each template ignores its item and builds a
 * new control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using PhotoCleaner.Avalonia.Controls;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class LibraryView : UserControl
{
    #region Templates

    /// <summary>
    /// One template per row type: the page header and group headers come from the builders in
    /// LibraryView.axaml.g.cs, the photo and load-more rows from the templates below.
    /// </summary>
    private static readonly IDataTemplate RowTemplate =
        new FuncDataTemplate<LibraryGridRowViewModel>((row, _) => row switch
        {
            LibraryHeaderRowViewModel => (Control)XamlClosure_14.Build_2(null!),
            LibraryGroupHeaderRowViewModel => (Control)XamlClosure_14.Build_3(null!),
            LibraryLoadMoreRowViewModel => LoadMoreTemplate.Build(row),
            _ => PhotoRowTemplate.Build(row),
        });

    private static readonly ITemplate<Panel?> RowsPanelTemplate =
        new FuncTemplate<Panel?>(() => (Panel)XamlClosure_14.Build_1(null!));

    /// <summary>
    /// Centered ghost button shown below the listing; its text follows the
    /// current language and it runs the view model's load-more command.
    /// </summary>
    private static readonly IDataTemplate LoadMoreTemplate =
        new FuncDataTemplate<object>((_, _) => CreateLoadMoreButton());

    private static readonly IDataTemplate PhotoRowTemplate =
        new FuncDataTemplate<object>((_, _) => new LibraryPhotoRowControl());

    /// <summary>
    /// A horizontal virtualizing panel realizes only the filmstrip items near the viewport, rather
    /// than one control per photo.
    /// </summary>
    private static readonly ITemplate<Panel?> FilmstripPanelTemplate =
        new FuncTemplate<Panel?>(() => new VirtualizingStackPanel { Orientation = Orientation.Horizontal });

    private static readonly IDataTemplate FilmstripItemTemplate =
        new FuncDataTemplate<object>((_, _) => new LibraryFilmstripItemControl());

    private static Button CreateLoadMoreButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 22, 0, 22),
        };
        button.Classes.Add("ghost");
        // The explicit Source points the text at the localization singleton, not at the data
        // context.
        button.Bind(ContentControl.ContentProperty,
            new Binding("LibLoadMore") { Source = LocalizationManager.Instance });
        // With no Source, the command resolves against the button's inherited DataContext.
        button.Bind(Button.CommandProperty, new Binding("LoadMoreCommand"));
        return button;
    }

    #endregion
}
