/*
 * Builds, in code, the visuals for library list rows: a rich row for picking a transfer target and
 * a plain name-only row. Row bindings resolve against the library item as DataContext
 * (DisplayName, IsDefault, IsPool), while the click command comes from the enclosing
 * ItemsControl's DataContext and receives the item as parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lays out a 34×34 icon tile with an optional star badge, then the name, then a pool badge,
    /// horizontally with 12 px gaps.
    /// </summary>
    private Control BuildTransferLibraryItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 8, 10, 8)
        };
        button.Classes.Add("ghost");
        // The command lives on the list's DataContext, not on the item, so the binding climbs to
        // the nearest ItemsControl.
        button.Bind(Button.CommandProperty, new Binding
        {
            Path = "DataContext.PickTransferLibraryCommand",
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the library item itself, telling the command which library was
        // picked.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        button.Content = panel;

        var iconGrid = new Grid
        {
            Width = 34,
            Height = 34
        };
        panel.Children.Add(iconGrid);

        var iconBorder = new Border
        {
            CornerRadius = new CornerRadius(10)
        };
        // A resource observable, unlike a one-time lookup, keeps the brush updated if the resource
        // changes, such as on a theme switch.
        iconBorder.Bind(Border.BackgroundProperty, iconBorder.GetResourceObservable("BrandGradSoft"));
        iconGrid.Children.Add(iconBorder);

        // Looked up once; a missing resource leaves Theme or Data null through the as-cast instead
        // of throwing.
        var libraryIcon = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Width = 15,
            Height = 15,
            Data = this.FindResource("IcoLibrary") as Geometry,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        libraryIcon.Bind(TemplatedControl.ForegroundProperty, libraryIcon.GetResourceObservable("BrandMagentaBrush"));
        iconBorder.Child = libraryIcon;

        // Negative top and right margins push the star badge 4 px past the tile's top-right
        // corner.
        var defaultBorder = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -4, -4, 0)
        };
        // Visible only for the default library.
        defaultBorder.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
        defaultBorder.Bind(Border.BackgroundProperty, defaultBorder.GetResourceObservable("BrandGrad"));
        iconGrid.Children.Add(defaultBorder);

        defaultBorder.Child = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Width = 9,
            Height = 9,
            Data = this.FindResource("IcoStar") as Geometry,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        panel.Children.Add(nameText);

        var poolBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        poolBadge.Classes.Add("lib-badge");
        // Visible only for pooled libraries; its label comes from the localization singleton
        // rather than the item.
        poolBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPool"));
        panel.Children.Add(poolBadge);

        var poolText = new TextBlock();
        poolText.Bind(TextBlock.TextProperty, new Binding
        {
            Source = LocalizationManager.Instance,
            Path = "LibLayoutPoolBadge"
        });
        poolBadge.Child = poolText;

        return button;
    }

    private Control BuildLibraryNameItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return text;
    }
}
