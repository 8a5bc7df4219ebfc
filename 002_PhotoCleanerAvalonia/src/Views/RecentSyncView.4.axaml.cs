/*
 * Builds the recent-sync tile grid in code. CreateTilesPanel makes the wrapping host, and
 * CreateTile makes one tile per item. Tile bindings read the item's view model for the photo,
 * caption, selection and commands, but read sizes from the enclosing UserControl's DataContext.
 * Each tile is a Panel that stacks a flat open button under a round toggle button, so both stay
 * clickable. A click runs the item's OpenCommand, and a double tap routed to OnTileDoubleTapped
 * (in RecentSyncView.axaml.cs) forces the viewer open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace PhotoCleaner.Avalonia.Views;

public partial class RecentSyncView : UserControl
{
    /// <summary>
    /// One static immutable brush is shared by every play badge and toggle background, so no brush
    /// is created per tile.
    /// </summary>
    private static readonly IBrush TileOverlayBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0x52080510));

    /// <summary>
    /// ItemWidth and ItemHeight give every wrapped child the same TileCellSize slot, read from the
    /// view's DataContext rather than from an item.
    /// </summary>
    private Control CreateTilesPanel()
    {
        var panel = new WrapPanel();
        panel.Bind(WrapPanel.ItemWidthProperty, ParentViewBinding("TileCellSize"));
        panel.Bind(WrapPanel.ItemHeightProperty, ParentViewBinding("TileCellSize"));
        return panel;
    }

    /// <summary>
    /// The tile's DataContext is the item view model, so plain bindings resolve against the item,
    /// while ParentViewBinding (RecentSyncView.5) reaches the view model that owns TileSize.
    /// </summary>
    private Control CreateTile()
    {
        var cell = new Panel { Margin = new Thickness(0, 0, 8, 8) };
        cell.Bind(WidthProperty, ParentViewBinding("TileSize"));
        cell.Bind(HeightProperty, ParentViewBinding("TileSize"));

        var openButton = new Button
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        openButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        // The handler is attached directly to this button, so the sender in OnTileDoubleTapped is
        // the open button carrying the item's DataContext.
        openButton.AddHandler(InputElement.DoubleTappedEvent, OnTileDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        openButton.Bind(WidthProperty, ParentViewBinding("TileSize"));
        openButton.Bind(HeightProperty, ParentViewBinding("TileSize"));

        var tile = new Border();
        tile.Classes.Add("photo-tile");
        // The "sel" class is added while IsSelected is true and removed when it is false, which
        // lets styles mark selected tiles.
        tile.BindClass("sel", new Binding("IsSelected"), null);
        tile.Bind(WidthProperty, ParentViewBinding("TileSize"));
        tile.Bind(HeightProperty, ParentViewBinding("TileSize"));

        var grid = new Grid();

        // UniformToFill crops the picture to cover the whole square instead of letterboxing it.
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Photo.Image"));
        grid.Children.Add(image);

        var playBadge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(100),
            Background = TileOverlayBrush,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge shows only for items whose photo is a video.
        playBadge.Bind(IsVisibleProperty, new Binding("Photo.IsVideo"));
        playBadge.Child = new ShapePath
        {
            Data = this.FindResource("IcoPlay") as Geometry,
            Fill = Brushes.White,
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14,
            Margin = new Thickness(3, 0, 0, 0)
        };
        grid.Children.Add(playBadge);

        // This bar is pinned to the bottom 30 pixels, and its gradient runs from the top edge to
        // the bottom edge behind the caption.
        var captionBar = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 30,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0x00000000), 0),
                    new GradientStop(Color.FromUInt32(0xC8080510), 1)
                }
            }
        };
        var caption = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(8, 0, 8, 5),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        // The "mono" class leaves the caption's font to styles defined elsewhere.
        caption.Classes.Add("mono");
        captionBar.Child = caption;
        grid.Children.Add(captionBar);

        tile.Child = grid;
        openButton.Content = tile;
        cell.Children.Add(openButton);

        // Being added after the open button, the toggle is drawn above it in the Panel and takes
        // its own clicks.
        var toggleButton = new Button
        {
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(7),
            CornerRadius = new CornerRadius(100),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.White,
            Background = TileOverlayBrush
        };
        toggleButton.Bind(Button.CommandProperty, new Binding("ToggleCommand"));

        var tick = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Width = 13,
            Height = 13,
            Data = this.FindResource("IcoTick") as Geometry,
            Foreground = Brushes.White
        };
        // The tick shows only while the item is selected.
        tick.Bind(IsVisibleProperty, new Binding("IsSelected"));
        toggleButton.Content = tick;
        cell.Children.Add(toggleButton);

        return cell;
    }
}
