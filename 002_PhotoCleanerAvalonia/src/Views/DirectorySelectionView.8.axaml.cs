/*
 * Builds the chart on the folder selection screen in code: a horizontally centred row panel, and a
 * template that turns each item into a column. Each column stacks a count, a fixed-height track
 * holding a bar, and a label. These are bound by path to the item the template is applied to. Text
 * and track colours use dynamic resource lookups, but the bar gradient is read only once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace PhotoCleaner.Avalonia.Views;

public partial class DirectorySelectionView : UserControl
{
    private static ITemplate<Panel?> CreateBarsPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        });
    }

    private IDataTemplate CreateBarTemplate()
    {
        // The item and scope arguments are ignored, because BuildBar's bindings resolve against
        // the column's data context, which is set to each item.
        return new FuncDataTemplate<object>((item, scope) => BuildBar());
    }

    private Control BuildBar()
    {
        var column = new StackPanel
        {
            Width = 34,
            Spacing = 6
        };

        var count = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMid"));
        column.Children.Add(count);

        var track = new Grid
        {
            Height = 150
        };

        // This is added before the bar so that the bar draws over it in the Grid.
        var trackBackground = new Border
        {
            CornerRadius = new CornerRadius(8)
        };
        trackBackground.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Surface2"));
        track.Children.Add(trackBackground);

        // Bottom alignment makes the bar rise from the floor of the 150-high track as BarHeight
        // grows.
        var bar = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(8)
        };
        bar.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));
        // This is looked up once, when the column is built. If no brush is found, the bar keeps no
        // background.
        if (this.FindResource("BrandGradVert") is IBrush gradient)
        {
            bar.Background = gradient;
        }
        track.Children.Add(bar);

        column.Children.Add(track);

        var label = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
        column.Children.Add(label);

        return column;
    }
}
