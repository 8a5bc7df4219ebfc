/*
 * Builds the agent download page entirely in code: the constructor calls InitializeComponent,
 * which stacks a header, a feature card, a download card and a privacy card inside a width-capped
 * panel and makes that panel the Content. Every visible text comes from a binding to "Loc." plus a
 * key on the DataContext, and some texts first pass through the "Upper" converter. Theme brushes
 * are bound as resource observables so they follow resource changes, while icon geometries, the
 * icon theme and a few brushes are read once through Res at build time. The view model supplies
 * the OS selection flags, SelectOsCommand, NotifyEmail, NotifyCommand and IsSubmitted, and
 * IsSubmitted swaps the notify button for a confirmation banner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class AgentDownloadView : UserControl
{
    /// <summary>
    /// Builds the page with no DataContext of its own, so the bindings resolve against whatever
    /// DataContext the control has or inherits later.
    /// </summary>
    public AgentDownloadView()
    {
        InitializeComponent();
    }

    public AgentDownloadView(AgentDownloadViewModel vm)
    {
        // Setting the view model before building means the bindings created in InitializeComponent
        // find their source as soon as they exist.
        DataContext = vm;
        InitializeComponent();
    }

    /// <summary>
    /// Runs once per instance, from either constructor. If "Upper" is not found, upper is null, and
    /// the bindings that use it then show their texts unchanged rather than failing.
    /// </summary>
    private void InitializeComponent()
    {
        Classes.Add("page");
        var upper = Res("Upper") as IValueConverter;

        var page = new StackPanel
        {
            MaxWidth = 1080,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(48, 46, 48, 70),
            Spacing = 0,
        };
        page.Children.Add(BuildHeader(upper));
        page.Children.Add(BuildWhatCard());
        page.Children.Add(BuildDownloadCard(upper));
        page.Children.Add(BuildPrivacyCard());
        Content = page;
    }

    /// <summary>
    /// Stacks three rows from top to bottom: an eyebrow made of an icon and an uppercased label, a
    /// two-part title whose second half is painted with the BrandGrad brush, and a subtitle.
    /// </summary>
    private Control BuildHeader(IValueConverter? upper)
    {
        var header = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 0,
            Margin = new Thickness(0, 0, 0, 38),
        };

        var eyebrowIcon = StrokeIcon("IcoAgent", 14);
        eyebrowIcon.Foreground = Res("BrandMagentaBrush") as IBrush;
        var eyebrowText = new TextBlock();
        eyebrowText.Classes.Add("eyebrow-text");
        eyebrowText.Bind(TextBlock.TextProperty, Loc("AgentEyebrow", upper));
        var eyebrowRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        eyebrowRow.Children.Add(eyebrowIcon);
        eyebrowRow.Children.Add(eyebrowText);
        var eyebrow = new Border { Margin = new Thickness(0, 0, 0, 14), Child = eyebrowRow };
        eyebrow.Classes.Add("eyebrow");
        header.Children.Add(eyebrow);

        var title1 = new TextBlock();
        title1.Classes.Add("page-title");
        title1.Bind(TextBlock.TextProperty, Loc("AgentTitle1"));
        // This brush is read once through Res, so it does not follow later resource changes the
        // way the BindResource targets do.
        var title2 = new TextBlock { Foreground = Res("BrandGrad") as IBrush };
        title2.Classes.Add("page-title");
        title2.Bind(TextBlock.TextProperty, Loc("AgentTitle2"));
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 9,
        };
        titleRow.Children.Add(title1);
        titleRow.Children.Add(title2);
        header.Children.Add(titleRow);

        var sub = new TextBlock { Margin = new Thickness(0, 12, 0, 0) };
        sub.Classes.Add("page-sub");
        sub.Bind(TextBlock.TextProperty, Loc("AgentSub"));
        header.Children.Add(sub);

        return header;
    }

    /// <summary>
    /// Gives the intro and the four points the same 44 left indent so they line up with each other
    /// under the section header.
    /// </summary>
    private Control BuildWhatCard()
    {
        var body = new StackPanel { Spacing = 0 };
        body.Children.Add(SectionHeader("IcoAgent", "AgentWhatT", 10));

        var intro = Paragraph("AgentWhatD", 14, 22.4);
        intro.Margin = new Thickness(44, 0, 0, 18);
        body.Children.Add(intro);

        var points = new StackPanel { Spacing = 12, Margin = new Thickness(44, 0, 0, 0) };
        points.Children.Add(Point("AgentPoint1T", "AgentPoint1D"));
        points.Children.Add(Point("AgentPoint2T", "AgentPoint2D"));
        points.Children.Add(Point("AgentPoint3T", "AgentPoint3D"));
        points.Children.Add(Point("AgentPoint4T", "AgentPoint4D"));
        body.Children.Add(points);

        // The card gets a padding of 30 on every side and a bottom margin of 20, which sets the
        // gap before the next card.
        return GlassCard(30, 20, body);
    }

    /// <summary>
    /// Holds the OS pills, the coming-soon block, a divider and a three-column row of steps.
    /// </summary>
    private Control BuildDownloadCard(IValueConverter? upper)
    {
        var body = new StackPanel { Spacing = 0 };
        body.Children.Add(SectionHeader("IcoDownload", "AgentDlT", 10));

        var intro = Paragraph("AgentDlD", 13.5, 21);
        // The negative top margin pulls the intro 4 up, into part of the header's 10 bottom gap.
        intro.Margin = new Thickness(44, -4, 0, 18);
        body.Children.Add(intro);

        var osRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 20),
        };
        // All three pills call the same SelectOsCommand. They differ only in the parameter string
        // they pass and the flag that marks them as selected.
        osRow.Children.Add(OsPill("IsWindowsSelected", "win", "AgentOsWin", upper));
        osRow.Children.Add(OsPill("IsMacOsSelected", "mac", "AgentOsMac", upper));
        osRow.Children.Add(OsPill("IsLinuxSelected", "linux", "AgentOsLinux", upper));
        body.Children.Add(osRow);

        body.Children.Add(BuildComingSoon(upper));

        var divider = new Border { Height = 1, Margin = new Thickness(0, 24, 0, 24) };
        BindResource(divider, Border.BackgroundProperty, "BorderCol");
        body.Children.Add(divider);

        // Three equal star columns are separated by fixed 18 gutters in columns 1 and 3, so the
        // steps go in columns 0, 2 and 4. For example, a width of 1000 gives each step (1000 − 36)
        // / 3 ≈ 321.
        var steps = new Grid { ColumnDefinitions = new ColumnDefinitions("*,18,*,18,*") };
        steps.Children.Add(Step(0, "1", "AgentStep1T", "AgentStep1D"));
        steps.Children.Add(Step(2, "2", "AgentStep2T", "AgentStep2D"));
        steps.Children.Add(Step(4, "3", "AgentStep3T", "AgentStep3D"));
        body.Children.Add(steps);

        return GlassCard(30, 20, body);
    }

    /// <summary>
    /// Builds a pill with a clock icon, a description, and a notify area whose button and
    /// confirmation banner are driven by the same IsSubmitted flag.
    /// </summary>
    private Control BuildComingSoon(IValueConverter? upper)
    {
        var magenta = Res("BrandMagentaBrush") as IBrush;
        var soonBlock = new StackPanel { Spacing = 0, Margin = new Thickness(0, 0, 0, 4) };

        var clock = StrokeIcon("IcoClock", 15);
        clock.Foreground = magenta;
        var pillText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.ExtraBold,
            LetterSpacing = 1.08,
            Foreground = magenta,
        };
        // This path points straight at ComingSoonPill on the view model, not at a key under Loc.
        pillText.Bind(TextBlock.TextProperty, new Binding("ComingSoonPill") { Converter = upper });
        var pillRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        pillRow.Children.Add(clock);
        pillRow.Children.Add(pillText);
        var soonPill = new Border
        {
            CornerRadius = new CornerRadius(100),
            Padding = new Thickness(15, 8, 15, 8),
            Margin = new Thickness(0, 0, 0, 14),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1),
            Child = pillRow,
        };
        BindResource(soonPill, Border.BackgroundProperty, "BrandGradSoft");
        BindResource(soonPill, Border.BorderBrushProperty, "BorderCol");
        soonBlock.Children.Add(soonPill);

        var soonText = Paragraph("AgentSoonD", 13.5, 21);
        soonText.MaxWidth = 520;
        soonText.Margin = new Thickness(0, 0, 0, 18);
        soonBlock.Children.Add(soonText);

        var notifyArea = new StackPanel { MaxWidth = 420, Spacing = 10 };

        var email = new TextBox();
        Grid.SetColumn(email, 0);
        // Writing back on every keystroke keeps NotifyEmail current, so NotifyCommand sees the
        // typed text without waiting for the box to lose focus.
        email.Bind(TextBox.TextProperty, new Binding("NotifyEmail")
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });
        email.Bind(TextBox.WatermarkProperty, Loc("AgentSoonEmail"));

        var notifyText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        notifyText.Bind(TextBlock.TextProperty, Loc("AgentSoonBtn"));
        var notifyContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        notifyContent.Children.Add(StrokeIcon("IcoMail", 18));
        notifyContent.Children.Add(notifyText);
        var notify = new Button { Content = notifyContent };
        Grid.SetColumn(notify, 2);
        notify.Classes.Add("ghost");
        notify.Bind(Button.CommandProperty, new Binding("NotifyCommand"));
        // The "!" prefix negates IsSubmitted. The button therefore hides exactly when the banner
        // below becomes visible, while the email box stays.
        notify.Bind(Visual.IsVisibleProperty, new Binding("!IsSubmitted"));

        // The email box takes whatever width remains after the button's natural width and the 10
        // gap. For example, inside the 420 cap with a 130-wide button, the box gets 280.
        var form = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,Auto") };
        form.Children.Add(email);
        form.Children.Add(notify);
        notifyArea.Children.Add(form);

        var okIcon = StrokeIcon("IcoCheckCircle", 20);
        okIcon.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(okIcon, 0);
        BindResource(okIcon, PathIcon.ForegroundProperty, "OkCol");
        // Passes "TextCol" in place of the default "TextMid", so the confirmation text uses a
        // different brush from the other paragraphs.
        var okText = Paragraph("AgentSoonOk", 13, 19, "TextCol");
        okText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(okText, 2);
        // The icon column sizes to the 20-wide icon, and the text takes the rest after the 10 gap.
        var bannerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,*") };
        bannerGrid.Children.Add(okIcon);
        bannerGrid.Children.Add(okText);
        var banner = new Border { Child = bannerGrid };
        banner.Classes.Add("banner-ok");
        banner.Bind(Visual.IsVisibleProperty, new Binding("IsSubmitted"));
        notifyArea.Children.Add(banner);

        soonBlock.Children.Add(notifyArea);
        return soonBlock;
    }

    /// <summary>
    /// Its bottom margin is 0 because it is the last card; the page's own bottom margin of 70 ends
    /// the layout.
    /// </summary>
    private Control BuildPrivacyCard()
    {
        var body = new StackPanel { Spacing = 0 };
        body.Children.Add(SectionHeader("IcoShield", "AgentPrivT", 14));

        var items = new StackPanel { Spacing = 11 };
        items.Children.Add(PrivacyItem("AgentPriv1"));
        items.Children.Add(PrivacyItem("AgentPriv2"));
        items.Children.Add(PrivacyItem("AgentPriv3"));
        items.Children.Add(PrivacyItem("AgentPriv4"));
        body.Children.Add(items);

        return GlassCard(28, 0, body);
    }

    /// <summary>
    /// The bottom argument sets the gap below the header: the first two cards pass 10 and the
    /// privacy card passes 14.
    /// </summary>
    private Control SectionHeader(string iconKey, string titleKey, double bottom)
    {
        var icon = StrokeIcon(iconKey, 18);
        icon.Foreground = Res("BrandMagentaBrush") as IBrush;
        var iconBox = new Border { Child = icon };
        iconBox.Classes.Add("sec-ico");

        var title = new TextBlock();
        title.Classes.Add("section-title");
        title.Bind(TextBlock.TextProperty, Loc(titleKey));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, bottom),
        };
        row.Children.Add(iconBox);
        row.Children.Add(title);
        return row;
    }

    /// <summary>
    /// The badge is 28 wide to fill the fixed first column. Top alignment keeps the badge level
    /// with the title when the description wraps onto several lines.
    /// </summary>
    private Control Point(string titleKey, string descKey)
    {
        var icon = StrokeIcon("IcoCheckCircle", 16);
        icon.Foreground = Res("BrandMagentaBrush") as IBrush;
        var badge = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Top,
            Child = icon,
        };
        Grid.SetColumn(badge, 0);
        BindResource(badge, Border.BackgroundProperty, "BrandGradSoft");

        var text = new StackPanel { Spacing = 2 };
        Grid.SetColumn(text, 2);
        text.Children.Add(StrongText(titleKey, 14));
        text.Children.Add(Paragraph(descKey, 13, 19.5));

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("28,12,*") };
        row.Children.Add(badge);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Static because it uses only static helpers. The os string becomes the fixed CommandParameter
    /// that SelectOsCommand receives.
    /// </summary>
    private static Control OsPill(string selectedPath, string os, string labelKey, IValueConverter? upper)
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, Loc(labelKey));
        var soon = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.ExtraBold,
            LetterSpacing = 0.84,
            Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Center,
        };
        soon.Bind(TextBlock.TextProperty, Loc("AgentSoonT", upper));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(label);
        content.Children.Add(soon);

        var pill = new Button { CommandParameter = os, Content = content };
        pill.Classes.Add("pill");
        // Adds or removes the "selected" style class as the view model flag at selectedPath
        // changes, with a null anchor.
        pill.BindClass("selected", new Binding(selectedPath), null!);
        pill.Bind(Button.CommandProperty, new Binding("SelectOsCommand"));
        return pill;
    }

    /// <summary>
    /// The column argument places the whole step in the outer step grid. The inner "30,12,*" grid
    /// gives the badge 30, a gap of 12, and the rest to the text.
    /// </summary>
    private static Control Step(int column, string number, string titleKey, string descKey)
    {
        // The digit is always plain white and is not theme-bound, unlike the BrandGrad badge
        // behind it.
        var digit = new TextBlock
        {
            Text = number,
            FontSize = 13,
            FontWeight = FontWeight.ExtraBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var badge = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Top,
            Child = digit,
        };
        Grid.SetColumn(badge, 0);
        BindResource(badge, Border.BackgroundProperty, "BrandGrad");

        var text = new StackPanel { Spacing = 2 };
        Grid.SetColumn(text, 2);
        text.Children.Add(StrongText(titleKey, 13.5));
        text.Children.Add(Paragraph(descKey, 12.5, 18.75));

        var step = new Grid { ColumnDefinitions = new ColumnDefinitions("30,12,*") };
        Grid.SetColumn(step, column);
        step.Children.Add(badge);
        step.Children.Add(text);
        return step;
    }

    /// <summary>
    /// The 1 top margin on the check icon lowers it slightly beside the first line of text.
    /// </summary>
    private Control PrivacyItem(string key)
    {
        var icon = StrokeIcon("IcoCheck", 18);
        icon.Margin = new Thickness(0, 1, 0, 0);
        BindResource(icon, PathIcon.ForegroundProperty, "OkCol");

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11 };
        row.Children.Add(icon);
        row.Children.Add(Paragraph(key, 13.5, 20));
        return row;
    }

    /// <summary>
    /// Padding is uniform on all four sides. The "glass" class leaves the card's look to the
    /// styles.
    /// </summary>
    private static Border GlassCard(double padding, double bottom, Control child)
    {
        var card = new Border
        {
            Padding = new Thickness(padding),
            Margin = new Thickness(0, 0, 0, bottom),
            Child = child,
        };
        card.Classes.Add("glass");
        return card;
    }

    /// <summary>
    /// Theme and geometry are looked up once. A missing key yields null through the as casts
    /// instead of throwing.
    /// </summary>
    private PathIcon StrokeIcon(string dataKey, double size)
    {
        return new PathIcon
        {
            Theme = Res("StrokeIcon") as ControlTheme,
            Width = size,
            Height = size,
            Data = Res(dataKey) as Geometry,
        };
    }

    /// <summary>
    /// Sets the bold title style used by points and steps, with a foreground bound to the "TextCol"
    /// resource.
    /// </summary>
    private static TextBlock StrongText(string key, double fontSize)
    {
        var text = new TextBlock { FontSize = fontSize, FontWeight = FontWeight.Bold };
        text.Bind(TextBlock.TextProperty, Loc(key));
        BindResource(text, TextBlock.ForegroundProperty, "TextCol");
        return text;
    }

    /// <summary>
    /// Callers give the line height in absolute units. For example, 14 with 22.4 is 1.6 times the
    /// font size, and 13 with 19.5 is 1.5 times.
    /// </summary>
    private static TextBlock Paragraph(string key, double fontSize, double lineHeight, string brushKey = "TextMid")
    {
        var text = new TextBlock
        {
            FontSize = fontSize,
            LineHeight = lineHeight,
            TextWrapping = TextWrapping.Wrap,
        };
        text.Bind(TextBlock.TextProperty, Loc(key));
        BindResource(text, TextBlock.ForegroundProperty, brushKey);
        return text;
    }

    /// <summary>
    /// Prefixing the key gives a path such as "Loc.AgentTitle1", resolved against the DataContext.
    /// A null converter leaves the text as it is.
    /// </summary>
    private static Binding Loc(string key, IValueConverter? converter = null)
    {
        return new Binding("Loc." + key) { Converter = converter };
    }

    /// <summary>
    /// Binds to the resource as seen from the target, so the property updates whenever that
    /// resource resolves or changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Looks in this control's resources first, then the application's, and returns null when
    /// neither has the key.
    /// </summary>
    private object? Res(string key)
    {
        if (this.TryFindResource(key, out var value))
            return value;

        // appValue starts as null because the out argument is never written when
        // Application.Current is null. In that case "== true" compares a null bool? and falls
        // through to null.
        object? appValue = null;
        return Application.Current?.TryFindResource(key, out appValue) == true ? appValue : null;
    }
}
