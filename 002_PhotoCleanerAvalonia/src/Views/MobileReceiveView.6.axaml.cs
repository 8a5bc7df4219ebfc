/*
 * Builds, in code, the tile that shows one incoming transfer and passes clicks on it to the view
 * model. BuildThumbnailItem stacks a thumbnail, two type icons, a progress arc and a video badge
 * in one panel, and binds each of them by property path to the tile's data context. CreateTypeIcon
 * makes the two icons, and OnThumbnailClicked reads the item back from the tile's Tag. Theme
 * resources are looked up from this view when the tile is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class MobileReceiveView : UserControl
{
    private Control BuildThumbnailItem()
    {
        var tile = new Border
        {
            Width = 118,
            Height = 118,
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(5),
            BorderBrush = new ImmutableSolidColorBrush(0x24FFFFFF),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        tile.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface2"));
        tile.PointerReleased += OnThumbnailClicked;
        // A binding with no path binds Tag to the whole data context, which is how the click
        // handler gets the transfer item back without any lookup.
        tile.Bind(TagProperty, new Binding());

        // A Panel overlays its children in the order they are added, so the arc and the badge draw
        // over the thumbnail and the icons.
        var panel = new Panel();
        tile.Child = panel;

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Bind(IsVisibleProperty, new Binding("HasThumbnail"));
        panel.Children.Add(thumbnail);

        panel.Children.Add(CreateTypeIcon("IcoImage", "IsPhotoIconVisible"));
        panel.Children.Add(CreateTypeIcon("IcoVideo", "IsVideoIconVisible"));

        // The 110-pixel arc is centred in the 116 pixels left inside the 1-pixel border, which
        // leaves a 3-pixel gap on each side.
        var progress = new Arc
        {
            Width = 110,
            Height = 110,
            StartAngle = -90,
            Stroke = this.FindResource("BrandGrad") as IBrush,
            StrokeThickness = 5,
            StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The ring is drawn from the item's ProgressAngle, so an angle of 180 shows half a ring.
        progress.Bind(Arc.SweepAngleProperty, new Binding("ProgressAngle"));
        progress.Bind(IsVisibleProperty, new Binding("IsProgressVisible"));
        panel.Children.Add(progress);

        var videoBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(7),
            Padding = new Thickness(7, 3, 7, 3),
            CornerRadius = new CornerRadius(7),
            Background = new ImmutableSolidColorBrush(0xB3000000)
        };
        videoBadge.Bind(IsVisibleProperty, new Binding("IsVideo"));
        videoBadge.Child = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Data = this.FindResource("IcoPlay") as Geometry,
            Width = 9,
            Height = 9,
            Foreground = new ImmutableSolidColorBrush(Colors.White)
        };
        panel.Children.Add(videoBadge);

        return tile;
    }

    /// <summary>
    /// iconKey names a geometry resource, and visibilityPath names the item's boolean property that
    /// shows or hides the icon.
    /// </summary>
    private PathIcon CreateTypeIcon(string iconKey, string visibilityPath)
    {
        var icon = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Data = this.FindResource(iconKey) as Geometry,
            Width = 32,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(ForegroundProperty, new DynamicResourceExtension("TextMid"));
        icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    /// <summary>
    /// The handler acts only when the sender is a Border tagged with a TransferProgressEvent and
    /// the DataContext is a MobileReceiveViewModel; any other click does nothing. The command is
    /// run directly, without first checking CanExecute.
    /// </summary>
    private void OnThumbnailClicked(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is Border b && b.Tag is PhotoCleaner.Shared.Models.TransferProgressEvent ev)
        {
            if (DataContext is MobileReceiveViewModel vm)
            {
                vm.OpenFileFolderCommand.Execute(ev);
            }
        }
    }
}
