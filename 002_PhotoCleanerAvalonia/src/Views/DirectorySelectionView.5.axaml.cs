/*
 * Builds in code the visual tree for one library folder entry: a clickable button whose command
 * and displayed values are bound to the entry in its DataContext. The entry is expected to expose
 * SelectCommand, IsDefault, IsPool, IsSelected, DisplayName, BadgeText and Path. Brushes,
 * geometries and the icon theme are read from resources once, when the tree is built. The two text
 * colours instead follow their resources as they change. Only the pool badge text binds to the
 * localization singleton rather than to the entry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.Views;

public partial class DirectorySelectionView : UserControl
{
    /// <summary>
    /// No binding here sets a Source except the pool badge, so all the others resolve against
    /// whatever DataContext the returned button inherits.
    /// </summary>
    private Control BuildDirectoryOption()
    {
        var button = new Button();
        button.Classes.Add("lib-option");
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        // Column 0 holds the 32-pixel icon and column 2 takes all remaining width for the text.
        // Columns 1 and 3 are fixed 10-pixel tracks.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(32, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(10, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(10, GridUnitType.Pixel))
            }
        };
        button.Content = grid;

        // A Panel stacks its children on top of each other. Both icon borders below sit in the
        // same 32 by 32 square.
        var iconPanel = new Panel { Width = 32, Height = 32 };
        Grid.SetColumn(iconPanel, 0);
        grid.Children.Add(iconPanel);

        var defaultIcon = new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = this.FindResource("BrandGrad") as IBrush
        };
        defaultIcon.Bind(IsVisibleProperty, new Binding("IsDefault"));
        defaultIcon.Child = new Path
        {
            Data = this.FindResource("IcoStar") as Geometry,
            Fill = Brushes.White,
            Stretch = Stretch.Uniform,
            Width = 15,
            Height = 15
        };
        iconPanel.Children.Add(defaultIcon);

        var folderIcon = new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = this.FindResource("BrandGradSoft") as IBrush
        };
        // The "!" in the binding path negates IsDefault, so this border is visible exactly when
        // the star border is hidden. Only one icon ever shows.
        folderIcon.Bind(IsVisibleProperty, new Binding("!IsDefault"));
        folderIcon.Child = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Width = 16,
            Height = 16,
            Data = this.FindResource("IcoFolder") as Geometry,
            Foreground = this.FindResource("BrandMagentaBrush") as IBrush
        };
        iconPanel.Children.Add(folderIcon);

        var textPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0
        };
        Grid.SetColumn(textPanel, 2);
        grid.Children.Add(textPanel);

        // A WrapPanel lets the badges move to a new line instead of being clipped when the title
        // is long.
        var header = new WrapPanel();
        textPanel.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 8, 0)
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // A resource observable, unlike FindResource, updates the foreground whenever the TextCol
        // resource is replaced.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextCol"));
        header.Children.Add(title);

        var defaultBadge = new Border { VerticalAlignment = VerticalAlignment.Center };
        defaultBadge.Classes.Add("lib-badge");
        // Shares the IsDefault condition with the star icon, so the default badge and the star
        // always appear together.
        defaultBadge.Bind(IsVisibleProperty, new Binding("IsDefault"));
        var defaultBadgeText = new TextBlock();
        defaultBadgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        defaultBadge.Child = defaultBadgeText;
        header.Children.Add(defaultBadge);

        var poolBadge = new Border { VerticalAlignment = VerticalAlignment.Center };
        poolBadge.Classes.Add("lib-badge");
        poolBadge.Bind(IsVisibleProperty, new Binding("IsPool"));
        var poolBadgeText = new TextBlock();
        // The explicit Source makes this binding ignore the entry and read the label from
        // LocalizationManager.Instance.
        poolBadgeText.Bind(TextBlock.TextProperty, new Binding("LibLayoutPoolBadge") { Source = LocalizationManager.Instance });
        poolBadge.Child = poolBadgeText;
        header.Children.Add(poolBadge);

        var pathText = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        pathText.Classes.Add("mono");
        pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
        pathText.Bind(TextBlock.ForegroundProperty, pathText.GetResourceObservable("TextDim"));
        textPanel.Children.Add(pathText);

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
        tick.Bind(IsVisibleProperty, new Binding("IsSelected"));
        grid.Children.Add(tick);

        return button;
    }
}
