/*
 * Switches the report's middle grid between side-by-side and stacked layouts as the width crosses
 * 1000 (the library card alone when the run has no year bars), records Shift on every pointer press for the verification list, sets the quality bar's
 * three column widths from the view model, and renders the run's markdown report (parsed with
 * Markdig) into plain text blocks: headings, paragraphs, lists, quotes, code and tables.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using PhotoCleaner.Avalonia.ViewModels;
using MdInline = Markdig.Syntax.Inlines.Inline;

namespace PhotoCleaner.Avalonia.Views;

public partial class SummaryReportView : UserControl
{
    private const double NarrowBreakpoint = 1000;
    private bool _narrow;
    /// <summary>The mid grid's layout: 0 side by side (the markup's), 1 stacked, 2 library card alone.</summary>
    private int _midLayout;
    private SummaryReportViewModel? _vm;

    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();

    public SummaryReportView()
    {
        InitializeComponent();

        // metadata range SHIFT records on the way down: extend vs replace
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Tunnel and handledEventsToo set the flag before children act, even on handled
            // presses.
            if (DataContext is SummaryReportViewModel vm)
                vm.Verification.RangeSelectModifier = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        DataContextChanged += (_, _) => Attach(DataContext as SummaryReportViewModel);
    }

    private void Attach(SummaryReportViewModel? vm)
    {
        if (_vm != null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = vm;
        if (vm == null) return;
        vm.PropertyChanged += OnViewModelPropertyChanged;
        UpdateQualityBar();
        RenderReport();
        LayoutMidGrid();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SummaryReportViewModel.SegSortedWidth):
            case nameof(SummaryReportViewModel.SegDupesWidth):
            case nameof(SummaryReportViewModel.SegErrorsWidth):
                UpdateQualityBar();
                break;
            case nameof(SummaryReportViewModel.ReportMarkdown):
                RenderReport();
                break;
            case nameof(SummaryReportViewModel.HasYearBars):
                LayoutMidGrid();
                break;
        }
    }

    /// <summary>The bar's columns are not in the logical tree, so their widths are set here.</summary>
    private void UpdateQualityBar()
    {
        if (_vm == null) return;
        QualityBar.ColumnDefinitions[0].Width = _vm.SegSortedWidth;
        QualityBar.ColumnDefinitions[1].Width = _vm.SegDupesWidth;
        QualityBar.ColumnDefinitions[2].Width = _vm.SegErrorsWidth;
    }

    private void RenderReport()
    {
        var markdown = _vm?.ReportMarkdown ?? string.Empty;
        ReportMarkdownHost.Content = markdown.Length == 0 ? null : RenderMarkdown(markdown);
    }

    /// <summary>The markdown document as a stack of text blocks.</summary>
    internal static Control RenderMarkdown(string markdown)
    {
        var panel = new StackPanel { Spacing = 8 };
        foreach (var block in Markdown.Parse(markdown, Pipeline))
            AddBlock(panel, block, 0);
        return panel;
    }

    private static void AddBlock(Panel panel, Block block, int depth)
    {
        switch (block)
        {
            case HeadingBlock heading:
                var title = NewText(heading.Inline);
                title.FontWeight = FontWeight.Bold;
                title.FontSize = heading.Level switch { 1 => 20, 2 => 16, _ => 14 };
                title.Margin = new Thickness(0, heading.Level == 1 ? 0 : 8, 0, 0);
                panel.Children.Add(title);
                break;
            case ParagraphBlock paragraph:
                panel.Children.Add(NewText(paragraph.Inline));
                break;
            case ListBlock list:
                var index = 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(depth * 16, 0, 0, 0) };
                    var bullet = new TextBlock
                    {
                        Text = list.IsOrdered ? $"{index++}." : "•",
                        Margin = new Thickness(0, 0, 8, 0),
                    };
                    bullet.Bind(TextBlock.ForegroundProperty, bullet.GetResourceObservable("TextDim"));
                    row.Children.Add(bullet);
                    var content = new StackPanel { Spacing = 4 };
                    Grid.SetColumn(content, 1);
                    foreach (var child in item)
                        AddBlock(content, child, depth + 1);
                    row.Children.Add(content);
                    panel.Children.Add(row);
                }
                break;
            case QuoteBlock quote:
                var inner = new StackPanel { Spacing = 4 };
                foreach (var child in quote)
                    AddBlock(inner, child, depth);
                var quoteBorder = new Border { BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 2, 0, 2), Child = inner };
                quoteBorder.Bind(Border.BorderBrushProperty, quoteBorder.GetResourceObservable("BorderHi"));
                panel.Children.Add(quoteBorder);
                break;
            case CodeBlock code:
                var codeText = new SelectableTextBlock { Text = code.Lines.ToString(), FontSize = 12, TextWrapping = TextWrapping.Wrap };
                codeText.Classes.Add("mono");
                var codeBorder = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Child = codeText };
                codeBorder.Bind(Border.BackgroundProperty, codeBorder.GetResourceObservable("Surface2"));
                panel.Children.Add(codeBorder);
                break;
            case Table table:
                panel.Children.Add(NewTable(table));
                break;
            case ThematicBreakBlock:
                var rule = new Border { Height = 1, Margin = new Thickness(0, 4) };
                rule.Bind(Border.BackgroundProperty, rule.GetResourceObservable("Divider"));
                panel.Children.Add(rule);
                break;
            case ContainerBlock container:
                foreach (var child in container)
                    AddBlock(panel, child, depth);
                break;
            case LeafBlock leaf when leaf.Inline != null:
                panel.Children.Add(NewText(leaf.Inline));
                break;
        }
    }

    private static Control NewTable(Table table)
    {
        var grid = new Grid();
        var columns = table.OfType<TableRow>().Select(r => r.Count).DefaultIfEmpty(0).Max();
        for (var c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var r = 0;
        foreach (var row in table.OfType<TableRow>())
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var c = 0;
            foreach (var cell in row.OfType<TableCell>())
            {
                var cellPanel = new StackPanel { Margin = new Thickness(0, 0, 18, 4) };
                foreach (var child in cell)
                    AddBlock(cellPanel, child, 0);
                if (row.IsHeader)
                    foreach (var text in cellPanel.Children.OfType<TextBlock>())
                        text.FontWeight = FontWeight.Bold;
                Grid.SetRow(cellPanel, r);
                Grid.SetColumn(cellPanel, c++);
                grid.Children.Add(cellPanel);
            }
            r++;
        }
        return grid;
    }

    private static SelectableTextBlock NewText(ContainerInline? inline)
    {
        var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        if (inline != null)
            foreach (var child in inline)
                AddInline(text.Inlines!, child, bold: false, italic: false);
        return text;
    }

    private static void AddInline(InlineCollection target, MdInline inline, bool bold, bool italic)
    {
        switch (inline)
        {
            case LiteralInline literal:
                target.Add(Styled(new Run(literal.Content.ToString()), bold, italic));
                break;
            case CodeInline code:
                var run = Styled(new Run(code.Content), bold, italic);
                if (Application.Current?.FindResource("MonoFont") is FontFamily mono)
                    run.FontFamily = mono;
                target.Add(run);
                break;
            case LineBreakInline:
                target.Add(new LineBreak());
                break;
            case EmphasisInline emphasis:
                var strong = emphasis.DelimiterCount >= 2;
                foreach (var child in emphasis)
                    AddInline(target, child, bold || strong, italic || !strong);
                break;
            case ContainerInline container:
                foreach (var child in container)
                    AddInline(target, child, bold, italic);
                break;
            case HtmlEntityInline entity:
                target.Add(Styled(new Run(entity.Transcoded.ToString()), bold, italic));
                break;
        }
    }

    private static Run Styled(Run run, bool bold, bool italic)
    {
        if (bold) run.FontWeight = FontWeight.Bold;
        if (italic) run.FontStyle = FontStyle.Italic;
        return run;
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        _narrow = e.NewSize.Width <= NarrowBreakpoint;
        LayoutMidGrid();
    }

    /// <summary>
    /// Side by side when wide and the run has year bars; the chart card stacks below the library
    /// card under 1000 px (at width 900 it moves to column 0, row 2, below a 16-pixel spacer);
    /// without year bars the library card takes the whole width.
    /// </summary>
    private void LayoutMidGrid()
    {
        var layout = _narrow ? 1 : _vm?.HasYearBars == true ? 0 : 2;
        if (layout == _midLayout) return;
        _midLayout = layout;

        ReportMidGrid.ColumnDefinitions = layout == 0
            ? new ColumnDefinitions("*,16,400")
            : new ColumnDefinitions("*");
        ReportMidGrid.RowDefinitions = layout == 1
            ? new RowDefinitions("Auto,16,Auto")
            : new RowDefinitions("Auto");
        Grid.SetColumn(ReportChartCard, layout == 0 ? 2 : 0);
        Grid.SetRow(ReportChartCard, layout == 1 ? 2 : 0);
    }
}
