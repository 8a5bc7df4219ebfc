/*
 * Builds one row of the installed-agent list in code: a styled border holding a five-column grid
 * with an icon tile, a stacked title and subtitle, and a time text. The texts bind to Title,
 * SubText and WhenText on the row's data context, and their brushes bind as dynamic resources so
 * they follow theme changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace PhotoCleaner.Avalonia.Views;

public partial class AgentInstalledView : UserControl
{
    /// <summary>
    /// 「已安装的 Agent」列表的行模板：左侧图标块、中间标题/副标题、右侧时间。
    /// </summary>
    private Control BuildAgentRow()
    {
        var row = new Border
        {
            Padding = new Thickness(15, 12, 15, 12),
            Margin = new Thickness(0, 0, 0, 9),
        };
        row.Classes.Add("row");

        // Columns are the 30-wide icon, a 14 gap, the stretching text column, a 14 gap and the
        // time sized to its content, so a long title shrinks and ellipsizes instead of pushing the
        // time out.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30,14,*,14,Auto"),
        };
        row.Child = grid;

        // 图标块
        var iconBox = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(9),
        };
        Grid.SetColumn(iconBox, 0);
        // A dynamic resource binding updates the tile background when the resource changes.
        iconBox.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrandGradSoft"));

        // Unlike the bindings, these lookups run once at build time, and each as cast yields null
        // when the resource has another type.
        var icon = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Width = 16,
            Height = 16,
            Data = this.FindResource("IcoMobile") as Geometry,
            Foreground = this.FindResource("BrandMagentaBrush") as IBrush,
        };
        iconBox.Child = icon;
        grid.Children.Add(iconBox);

        // 标题 + 副标题
        var texts = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(texts, 2);

        var title = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // A binding without a source path resolves against the inherited data context.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextCol"));
        texts.Children.Add(title);

        var subText = new TextBlock
        {
            FontSize = 12,
        };
        subText.Classes.Add("mono");
        subText.Bind(TextBlock.TextProperty, new Binding("SubText"));
        subText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
        texts.Children.Add(subText);

        grid.Children.Add(texts);

        // 时间
        var when = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The Auto column keeps the time at the row's right edge.
        Grid.SetColumn(when, 4);
        when.Bind(TextBlock.TextProperty, new Binding("WhenText"));
        when.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMid"));
        grid.Children.Add(when);

        return row;
    }
}
