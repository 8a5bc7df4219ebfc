/*
 * Builds in code the visual tree for one photo tile in the summary report and returns its root
 * panel. Build_7 stacks a full-size tile button and a small round select button in one Panel cell.
 * The tile holds the photo, a caption strip with the file name, and two status badges that
 * CreateStatusBadge makes. Every binding gives only a property path, so all of them resolve
 * against the DataContext the root receives. ApplyStaticResource resolves resource keys through the
 * application's resources (a serviceProvider, when given, first). BuildVerificationTile is the item
 * template of the verification panel's tiles (VerificationPanel).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace PhotoCleaner.Avalonia.Views;

public partial class SummaryReportView : UserControl
{
    /// <summary>One verification tile (VerificationTileViewModel), built in code.</summary>
    internal static Control BuildVerificationTile() => (Control)XamlClosure_20.Build_7(null);

    private partial class XamlClosure_20
    {
        public static object Build_7(global::System.IServiceProvider? serviceProvider)
        {
            // Panel children share one cell, and later children are drawn on top. Because
            // selectButton is added after tileButton, it overlays the tile's top-left corner. The
            // right and bottom margins leave an 8-unit gap after each tile.
            var root = new Panel
            {
                Margin = new Thickness(0d, 0d, 8d, 8d),
                Width = 118d,
                Height = 118d
            };

            var tileButton = new Button();
            root.Children.Add(tileButton);
            // Both buttons bind the same ToggleCommand, so a click on either the tile or the ring
            // toggles the item.
            tileButton.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
            tileButton.Background = new ImmutableSolidColorBrush(16777215);
            tileButton.BorderThickness = new Thickness(0d, 0d, 0d, 0d);
            tileButton.Padding = new Thickness(0d, 0d, 0d, 0d);
            // Stretched content alignment and zero padding make the Border fill the whole 118-unit
            // button.
            tileButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            tileButton.VerticalContentAlignment = VerticalAlignment.Stretch;
            tileButton.Width = 118d;
            tileButton.Height = 118d;

            var tile = new Border();
            tileButton.Content = tile;
            tile.Classes.Add("photo-tile");
            // BindClass adds the "sel" class while IsSelected is true and removes it when false.
            // This lets styles that target photo-tile with sel restyle a selected tile.
            tile.BindClass("sel", new Binding("IsSelected"), null);
            tile.Width = 118d;
            tile.Height = 118d;

            var grid = new Grid();
            tile.Child = grid;

            var image = new Image();
            grid.Children.Add(image);
            image.Bind(Image.SourceProperty, new Binding("Image"));
            // UniformToFill scales by the larger ratio so the photo covers the square. For
            // example, a 300x200 photo is scaled by max(118/300, 118/200) = 0.59 to 177x118.
            image.Stretch = Stretch.UniformToFill;

            var caption = new Border();
            grid.Children.Add(caption);
            caption.VerticalAlignment = VerticalAlignment.Bottom;
            caption.Height = 30d;
            // The relative points run from (0,0) to (0,1), so the gradient goes top to bottom over
            // the 30-unit strip.
            caption.Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0d, 1d, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0), 0d),
                    new GradientStop(Color.FromUInt32(3355968784), 1d)
                }
            };

            var fileName = new TextBlock();
            caption.Child = fileName;
            fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
            fileName.Classes.Add("mono");
            fileName.FontSize = 10d;
            fileName.FontWeight = FontWeight.SemiBold;
            fileName.Foreground = new ImmutableSolidColorBrush(4294967295);
            // The 30-unit right margin keeps the name clear of the 30-wide badge at bottom right.
            // That leaves 118 - 7 - 30 = 81 units, and longer names end in an ellipsis.
            fileName.Margin = new Thickness(7d, 0d, 30d, 5d);
            fileName.VerticalAlignment = VerticalAlignment.Bottom;
            fileName.TextTrimming = TextTrimming.CharacterEllipsis;

            // Both badges occupy the same bottom-right spot. If IsOk and IsError were both true,
            // the error badge would be drawn over the OK badge.
            grid.Children.Add(CreateStatusBadge("IsOk", "IcoCheckCircle", "OkCol", serviceProvider));
            grid.Children.Add(CreateStatusBadge("IsError", "IcoError", "DangerCol", serviceProvider));

            var selectButton = new Button();
            root.Children.Add(selectButton);
            selectButton.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
            // The ring shows only when IsSelectable is true, and the tick inside it only when
            // IsSelected is true. A selectable, unselected tile therefore shows an empty ring.
            selectButton.Bind(Visual.IsVisibleProperty, new Binding("IsSelectable"));
            selectButton.Width = 24d;
            selectButton.Height = 24d;
            selectButton.Padding = new Thickness(0d, 0d, 0d, 0d);
            selectButton.HorizontalAlignment = HorizontalAlignment.Left;
            selectButton.VerticalAlignment = VerticalAlignment.Top;
            selectButton.Margin = new Thickness(7d, 7d, 7d, 7d);
            selectButton.CornerRadius = new CornerRadius(100d, 100d, 100d, 100d);
            selectButton.BorderThickness = new Thickness(2d, 2d, 2d, 2d);
            selectButton.BorderBrush = new ImmutableSolidColorBrush(4294967295);
            selectButton.Background = new ImmutableSolidColorBrush(1376257296);

            var tick = new PathIcon();
            selectButton.Content = tick;
            ApplyStaticResource(tick, StyledElement.ThemeProperty, "StrokeIcon", serviceProvider);
            tick.Width = 13d;
            tick.Height = 13d;
            ApplyStaticResource(tick, PathIcon.DataProperty, "IcoTick", serviceProvider);
            tick.Foreground = new ImmutableSolidColorBrush(4294967295);
            tick.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

            return root;
        }

        /// <summary>
        /// Each call returns a new Border. It is used once per status, with the visibility path,
        /// icon data key and stroke colour key as the only differences.
        /// </summary>
        private static Border CreateStatusBadge(string visibilityPath, string iconKey, string strokeKey, global::System.IServiceProvider? serviceProvider)
        {
            var badge = new Border();
            badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            badge.Width = 30d;
            badge.Height = 30d;
            badge.CornerRadius = new CornerRadius(100d, 100d, 100d, 100d);
            badge.Background = new ImmutableSolidColorBrush(1376257296);
            badge.HorizontalAlignment = HorizontalAlignment.Right;
            badge.VerticalAlignment = VerticalAlignment.Bottom;
            badge.Margin = new Thickness(5d, 5d, 5d, 5d);

            var icon = new Path();
            badge.Child = icon;
            ApplyStaticResource(icon, Path.DataProperty, iconKey, serviceProvider);
            icon.Stretch = Stretch.Uniform;
            icon.Width = 19d;
            icon.Height = 19d;
            // The stroke uses a dynamic resource, so it follows later changes to that key. The
            // Data set above was resolved once, when the badge was built.
            icon.Bind(Shape.StrokeProperty, new DynamicResourceExtension(strokeKey));
            icon.StrokeThickness = 3.1d;
            icon.StrokeLineCap = PenLineCap.Round;
            icon.StrokeJoin = PenLineJoin.Round;
            // A null Fill draws the icon as an outline made only of its rounded stroke.
            icon.Fill = null;

            return badge;
        }

        /// <summary>
        /// The key is looked up once, when the tile is built. If the resource supplies an IBinding,
        /// it is bound. Otherwise the value is set directly.
        /// </summary>
        private static void ApplyStaticResource(AvaloniaObject target, AvaloniaProperty property, string key, global::System.IServiceProvider? serviceProvider)
        {
            var value = serviceProvider is not null
                ? new StaticResourceExtension(key).ProvideValue(serviceProvider)
                : Application.Current?.FindResource(key);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
