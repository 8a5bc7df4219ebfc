/*
 * Builds, in code, the pieces of a horizontal strip of 64-pixel photo tiles: a panel factory for
 * the strip and a factory for one tile. Each tile's DataContext is a photo item. Its Image,
 * IsSelected and IsCurrent drive the picture, the style classes and the tick. The tile's two
 * buttons reach commands on the enclosing view's DataContext through ParentViewBinding, and both
 * pass the item itself as the command parameter.
 */
using System.Runtime.CompilerServices;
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
using Avalonia.Threading;
using Avalonia.VisualTree;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class RecentSyncView : UserControl
{
    /// <summary>
    /// Walks up to the nearest UserControl ancestor and reads the path from its DataContext, so a
    /// tile bound to an item can still invoke the parent view model's commands; for example
    /// "ToggleSelectionCommand" becomes "DataContext.ToggleSelectionCommand".
    /// </summary>
    private static Binding ParentViewBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    private static Panel BuildRecentItemsPanel() =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

    private Control BuildRecentPhotoTile()
    {
        var root = new Panel
        {
            Width = 64,
            Height = 64
        };

        var openButton = new Button();
        root.Children.Add(openButton);
        openButton.Bind(Button.CommandProperty, ParentViewBinding("JumpToViewerPhotoCommand"));
        // An empty Binding yields the tile's own DataContext, so the command receives the photo
        // item.
        openButton.Bind(Button.CommandParameterProperty, new Binding());
        openButton.Background = Brushes.Transparent;
        openButton.BorderThickness = new Thickness(0);
        openButton.Padding = new Thickness(0);
        openButton.Width = 64;
        openButton.Height = 64;

        var tile = new Border();
        openButton.Content = tile;
        tile.Classes.Add("photo-tile");
        // The sel and cur classes are added or removed as the item's flags change, so styles can
        // target selected and current tiles.
        tile.BindClass("sel", new Binding("IsSelected"), null);
        tile.BindClass("cur", new Binding("IsCurrent"), null);
        tile.Width = 64;
        tile.Height = 64;

        var grid = new Grid();
        tile.Child = grid;

        var image = new Image();
        grid.Children.Add(image);
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Stretch = Stretch.UniformToFill;

        var toggleButton = new Button();
        // Added after the open button in the same Panel, so it is drawn above it. Because it is a
        // sibling rather than nested content, a click on it toggles selection without opening the
        // photo.
        root.Children.Add(toggleButton);
        toggleButton.Bind(Button.CommandProperty, ParentViewBinding("ToggleSelectionCommand"));
        toggleButton.Bind(Button.CommandParameterProperty, new Binding());
        toggleButton.Width = 18;
        toggleButton.Height = 18;
        toggleButton.Padding = new Thickness(0);
        toggleButton.HorizontalAlignment = HorizontalAlignment.Left;
        toggleButton.VerticalAlignment = VerticalAlignment.Top;
        toggleButton.Margin = new Thickness(4);
        toggleButton.CornerRadius = new CornerRadius(100);
        toggleButton.BorderThickness = new Thickness(1.5);
        toggleButton.BorderBrush = Brushes.White;
        toggleButton.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x80080510));

        var tick = new PathIcon();
        toggleButton.Content = tick;
        // The as casts leave Theme or Data null if the resource is missing or has another type.
        tick.Theme = this.FindResource("StrokeIcon") as ControlTheme;
        tick.Width = 10;
        tick.Height = 10;
        tick.Data = this.FindResource("IcoTick") as Geometry;
        tick.Foreground = Brushes.White;
        // The tick shows only while the item is selected; the round button itself stays visible.
        tick.Bind(IsVisibleProperty, new Binding("IsSelected"));

        return root;
    }
}
