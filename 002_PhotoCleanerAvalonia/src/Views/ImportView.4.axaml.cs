/*
 * Builds in code the clickable row for one library in the import view: a button whose content is a
 * four-column grid holding an icon, the name with badges and the path, and a selection tick.
 * Almost everything shown comes from bindings to the row's inherited data context, which must
 * expose SelectCommand, IsDefault, DisplayName, BadgeText, IsLastImport, LastBadgeText, IsPool,
 * Path and IsSelected. Brushes, geometries and themes are read once with FindResource while the
 * row is built, so a missing key or a wrong type leaves that property null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.Services;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace PhotoCleaner.Avalonia.Views;

public partial class ImportView : UserControl
{
    private Control BuildLibraryOption()
    {
        var option = new Button();
        option.Classes.Add("lib-option");
        // Clicking the row runs the data context's SelectCommand, so selection logic lives there
        // rather than in this view.
        option.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        // Columns are a 32-pixel icon slot, a 10-pixel gap, a star column that takes all remaining
        // width for the text, and an auto-sized slot for the tick.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(32, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(10, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        option.Content = grid;

        // Leading icon: a filled star for the default library, a folder otherwise.
        var iconHost = new Panel { Width = 32, Height = 32 };
        Grid.SetColumn(iconHost, 0);
        grid.Children.Add(iconHost);

        var defaultIcon = new Border
        {
            CornerRadius = new CornerRadius(9, 9, 9, 9),
            Background = this.FindResource("BrandGrad") as IBrush,
            Child = new ShapePath
            {
                Data = this.FindResource("IcoStar") as Geometry,
                Fill = new ImmutableSolidColorBrush(Colors.White),
                Stretch = Stretch.Uniform,
                Width = 15,
                Height = 15
            }
        };
        defaultIcon.Bind(IsVisibleProperty, new Binding("IsDefault"));
        iconHost.Children.Add(defaultIcon);

        var folderIcon = new Border
        {
            CornerRadius = new CornerRadius(9, 9, 9, 9),
            Background = this.FindResource("BrandGradSoft") as IBrush,
            Child = new PathIcon
            {
                Theme = this.FindResource("StrokeIcon") as ControlTheme,
                Width = 16,
                Height = 16,
                Data = this.FindResource("IcoFolder") as Geometry,
                Foreground = this.FindResource("BrandMagentaBrush") as IBrush
            }
        };
        // The leading "!" negates the bound boolean, so this folder icon is shown exactly when the
        // star icon above is hidden.
        folderIcon.Bind(IsVisibleProperty, new Binding("!IsDefault"));
        iconHost.Children.Add(folderIcon);

        // Name, badges and path.
        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0
        };
        Grid.SetColumn(details, 2);
        grid.Children.Add(details);

        // A WrapPanel moves the badges onto a new line when the name leaves no room beside it,
        // instead of clipping them.
        var header = new WrapPanel();
        details.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 8, 0)
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // GetResourceObservable keeps following the resource, so the colour changes when the
        // resource changes, unlike the one-time FindResource reads.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextCol"));
        header.Children.Add(title);

        var defaultBadgeText = new TextBlock();
        defaultBadgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        var defaultBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Child = defaultBadgeText
        };
        defaultBadge.Classes.Add("lib-badge");
        // Each badge is shown only while its flag is true, so a row can show any combination of
        // the three badges.
        defaultBadge.Bind(IsVisibleProperty, new Binding("IsDefault"));
        header.Children.Add(defaultBadge);

        var lastImportText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        lastImportText.Bind(TextBlock.TextProperty, new Binding("LastBadgeText"));
        var lastImportBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    new PathIcon
                    {
                        Theme = this.FindResource("StrokeIcon") as ControlTheme,
                        Width = 10,
                        Height = 10,
                        Data = this.FindResource("IcoClock") as Geometry,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    lastImportText
                }
            }
        };
        lastImportBadge.Classes.Add("lib-badge");
        lastImportBadge.Bind(IsVisibleProperty, new Binding("IsLastImport"));
        header.Children.Add(lastImportBadge);

        var poolBadgeText = new TextBlock();
        // Setting Source resolves this text against the LocalizationManager instance instead of
        // the row's data context, so every pool badge shows the same localized label.
        poolBadgeText.Bind(TextBlock.TextProperty, new Binding("LibLayoutPoolBadge") { Source = LocalizationManager.Instance });
        var poolBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = poolBadgeText
        };
        poolBadge.Classes.Add("lib-badge");
        poolBadge.Bind(IsVisibleProperty, new Binding("IsPool"));
        header.Children.Add(poolBadge);

        var path = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        path.Classes.Add("mono");
        path.Bind(TextBlock.TextProperty, new Binding("Path"));
        // The dim text colour follows the resource in the same way as the title colour.
        path.Bind(TextBlock.ForegroundProperty, path.GetResourceObservable("TextDim"));
        details.Children.Add(path);

        // Selection tick.
        var tick = new PathIcon
        {
            Width = 16,
            Height = 16,
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Data = this.FindResource("IcoTick") as Geometry,
            Foreground = this.FindResource("BrandMagentaBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tick, 3);
        // The tick appears only while the row's IsSelected is true.
        tick.Bind(IsVisibleProperty, new Binding("IsSelected"));
        grid.Children.Add(tick);

        // The caller receives only the button, and every binding above resolves once it has a data
        // context.
        return option;
    }
}
