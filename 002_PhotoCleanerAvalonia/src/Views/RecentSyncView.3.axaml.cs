/*
 * Builds, in code, the view for one group of recently synced photos and returns its root
 * StackPanel, whose bindings resolve against the group's DataContext. A header grid holds the
 * source icon badge, the label and the time/details row, an open-library button and a select-group
 * button, and the photo tiles sit below it. Brushes, themes and geometries are read once through
 * FindStatic when the view is built, while DynamicResourceExtension bindings keep following theme
 * changes. Localized texts bind to LocalizationManager.Instance instead of the DataContext, and
 * the tile panel and tiles come from the view's CreateTilesPanel and CreateTile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
namespace PhotoCleaner.Avalonia.Views;
public partial class RecentSyncView : UserControl
{
    private partial class XamlClosure_18
    {
        /// <summary>
        /// Each call makes a new control tree, so every group gets its own controls, and the
        /// returned object is the root StackPanel with the header first and the tiles second.
        /// </summary>
        public static object Build_2(RecentSyncView view)
        {
            var root = new StackPanel { Spacing = 12 };

            // Column 0 is 38 px to fit the badge, 2 is a star column so the labels take the
            // remaining width, and 4 and 6 size to the two buttons; the 12 and 8 px columns are
            // gaps, so a hidden button's Auto column measures zero but its 8 px gap stays.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("38,12,*,8,Auto,8,Auto")
            };
            root.Children.Add(header);

            var iconBadge = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(11),
                Background = FindStatic("BrandGradSoft") as IBrush,
                BorderThickness = new Thickness(1)
            };
            Grid.SetColumn(iconBadge, 0);
            // The border brush is a dynamic resource so it follows theme switches, unlike the
            // Background, which is fixed to the value FindStatic returned when the view was built.
            iconBadge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderCol"));
            header.Children.Add(iconBadge);

            var sourceIcon = new PathIcon
            {
                Theme = FindStatic("StrokeIcon") as ControlTheme,
                Width = 18,
                Height = 18,
                Foreground = FindStatic("BrandMagentaBrush") as IBrush
            };
            // Binding has no Source, so "Icon" is read from the group's DataContext and supplies
            // the path geometry the badge shows.
            sourceIcon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            iconBadge.Child = sourceIcon;

            var infoPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(infoPanel, 2);
            header.Children.Add(infoPanel);

            var sourceLabel = new TextBlock
            {
                FontSize = 15.5,
                FontWeight = FontWeight.ExtraBold,
                LetterSpacing = -0.15
            };
            sourceLabel.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
            sourceLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextCol"));
            infoPanel.Children.Add(sourceLabel);

            var metaRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            infoPanel.Children.Add(metaRow);

            var whenText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold
            };
            whenText.Bind(TextBlock.TextProperty, new Binding("WhenText"));
            whenText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            metaRow.Children.Add(whenText);

            // Only the separator's colour is bound; its text and size are fixed, and the size
            // matches the neighbouring 12.5 pt texts.
            var separator = new TextBlock
            {
                Text = "·",
                FontSize = 12.5
            };
            separator.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            metaRow.Children.Add(separator);

            var metaText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold
            };
            metaText.Bind(TextBlock.TextProperty, new Binding("MetaText"));
            metaText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            metaRow.Children.Add(metaText);

            var openLibraryButton = new Button();
            Grid.SetColumn(openLibraryButton, 4);
            openLibraryButton.Classes.Add("ghost");
            openLibraryButton.Classes.Add("btn-sm");
            // The button appears only while HasTargetLibrary is true, and its command and library
            // name come from the same group.
            openLibraryButton.Bind(Visual.IsVisibleProperty, new Binding("HasTargetLibrary"));
            openLibraryButton.Bind(Button.CommandProperty, new Binding("OpenTargetLibraryCommand"));
            openLibraryButton.Background = FindStatic("BrandGradSoft") as IBrush;
            openLibraryButton.BorderBrush = Brushes.Transparent;
            openLibraryButton.Foreground = FindStatic("BrandMagentaBrush") as IBrush;
            // Setting Source makes this binding read OpenInLibrary from the localization singleton
            // and ignore the DataContext, and the same holds for the select button's content.
            openLibraryButton.Bind(ToolTip.TipProperty, new Binding("OpenInLibrary") { Source = LocalizationManager.Instance });
            header.Children.Add(openLibraryButton);

            var openLibraryContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7
            };
            openLibraryButton.Content = openLibraryContent;

            var libraryIcon = new PathIcon
            {
                Theme = FindStatic("StrokeIcon") as ControlTheme,
                Width = 14,
                Height = 14,
                Data = FindStatic("IcoLibrary") as Geometry,
                Foreground = FindStatic("BrandMagentaBrush") as IBrush
            };
            openLibraryContent.Children.Add(libraryIcon);

            var libraryName = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            libraryName.Bind(TextBlock.TextProperty, new Binding("TargetLibraryName"));
            openLibraryContent.Children.Add(libraryName);

            var selectGroupButton = new Button();
            Grid.SetColumn(selectGroupButton, 6);
            selectGroupButton.Classes.Add("ghost");
            selectGroupButton.Classes.Add("btn-sm");
            selectGroupButton.Bind(ContentControl.ContentProperty, new Binding("RecGroupSelect") { Source = LocalizationManager.Instance });
            selectGroupButton.Bind(Button.CommandProperty, new Binding("ToggleGroupCommand"));
            header.Children.Add(selectGroupButton);

            var tiles = new ItemsControl();
            tiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            // The view builds the tile panel and the tiles (RecentSyncView.4.axaml.cs). The template
            // matches only SyncPhotoTileViewModel items and relies on the ItemsControl setting each
            // tile's DataContext to its item.
            tiles.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)view.CreateTilesPanel());
            tiles.ItemTemplate = new FuncDataTemplate<SyncPhotoTileViewModel>((_, _) => view.CreateTile());
            root.Children.Add(tiles);

            return root;
        }

        /// <summary>
        /// Returns null when there is no Application or the key is not found for the current theme
        /// variant; callers cast with "as", so a missing or differently typed resource leaves the
        /// property null instead of throwing.
        /// </summary>
        private static object? FindStatic(string key) =>
            Application.Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var value)
                ? value
                : null;
    }
}
