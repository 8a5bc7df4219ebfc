/*
 * Builds, in code, the item panels and tile template for a list of received items. Two wrapping
 * panels give 82- or 128-pixel cells, and MaxHeight limits each grid to two or three rows (164 =
 * 2×82, 384 = 3×128). Rows beyond that are clipped. Each tile is a rounded border with stacked
 * layers: the thumbnail image, a photo icon, a video icon and a progress arc, each shown or hidden
 * by a flag bound on the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace PhotoCleaner.Avalonia.Views;

public partial class MobileReceiveView : UserControl
{
    /// <summary>
    /// Each read builds a new template object; nothing is cached.
    /// </summary>
    private ITemplate<Panel?> CompactItemsPanelTemplate => new FuncTemplate<Panel?>(BuildCompactItemsPanel);

    private ITemplate<Panel?> LargeItemsPanelTemplate => new FuncTemplate<Panel?>(BuildLargeItemsPanel);

    private IDataTemplate ThumbnailTemplate => new FuncDataTemplate(typeof(object), (_, _) => BuildThumbnail());

    private static Panel? BuildCompactItemsPanel()
    {
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 82,
            ItemHeight = 82,
            MaxHeight = 164,
            ClipToBounds = true
        };
    }

    private static Panel? BuildLargeItemsPanel()
    {
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 128,
            ItemHeight = 128,
            MaxHeight = 384,
            ClipToBounds = true
        };
    }

    private Control BuildThumbnail()
    {
        // Width 72 plus 5 margin on each side equals 82, so a tile fills one compact cell exactly.
        var border = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(5),
            BorderBrush = new ImmutableSolidColorBrush(0x24FFFFFFu),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        border[!Border.BackgroundProperty] = new DynamicResourceExtension("Surface2");
        // Direct plus Bubble lets releases on the inner image, icons or arc reach this handler.
        border.AddHandler(InputElement.PointerReleasedEvent, OnThumbnailClicked,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // A binding with no path sets Tag to the tile's whole data-context item.
        border[!Control.TagProperty] = new Binding();

        // Panel overlays its children in one area, so later children draw on top: arc over icons
        // over image.
        var panel = new Panel();
        border.Child = panel;

        var image = new Image { Stretch = Stretch.UniformToFill };
        image[!Image.SourceProperty] = new Binding("Thumbnail");
        image[!Visual.IsVisibleProperty] = new Binding("HasThumbnail");
        panel.Children.Add(image);

        panel.Children.Add(CreateMediaIcon("IcoImage", "IsPhotoIconVisible"));
        panel.Children.Add(CreateMediaIcon("IcoVideo", "IsVideoIconVisible"));

        // StartAngle -90 starts the ring at the top. BrandGrad is read once at build time, whereas
        // Surface2 follows resource changes.
        var progress = new Arc
        {
            Width = 64,
            Height = 64,
            StartAngle = -90,
            Stroke = this.FindResource("BrandGrad") as IBrush,
            StrokeThickness = 4,
            StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // ProgressAngle sets how many degrees of the ring are drawn.
        progress[!Arc.SweepAngleProperty] = new Binding("ProgressAngle");
        progress[!Visual.IsVisibleProperty] = new Binding("IsProgressVisible");
        panel.Children.Add(progress);

        return border;
    }

    /// <summary>
    /// Theme and Data are resolved once when the icon is built, while Foreground stays a dynamic
    /// resource.
    /// </summary>
    private PathIcon CreateMediaIcon(string dataKey, string visibilityPath)
    {
        var icon = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Data = this.FindResource(dataKey) as Geometry,
            Width = 28,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextMid");
        icon[!Visual.IsVisibleProperty] = new Binding(visibilityPath);
        return icon;
    }
}
