/*
 * Builds the agent status page entirely in code as one scrolling column of glass cards: a header,
 * a running/paused card, four counters, recent transfers beside destination and devices, then
 * settings beside version. The view keeps no state of its own: every text, list, visibility and
 * command comes from a binding path resolved against the DataContext, with the "Loc." paths
 * supplying the localized strings. Where two states must alternate, both controls are built and
 * bound to a flag and its "!" negation, so exactly one shows at a time. Icons, brushes, the
 * converter and the icon theme are read once from application resources when each control is
 * built. Theme colors are instead bound through resource observables, so they keep following theme
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class AgentInstalledView : UserControl
{
    /// <summary>
    /// Each call builds a new tree and assigns it to Content, replacing whatever was there. The
    /// order of the Add calls is the top-to-bottom order on screen.
    /// </summary>
    private void BuildLayout()
    {
        // Adds the "page" class to the view itself, so styles that select .page apply to it.
        Classes.Add("page");

        // MaxWidth with Stretch lets the column fill the window up to 1080 px and stop growing
        // there. Spacing is 0 because each section sets its own bottom margin (38 for the header,
        // 20 for the cards), and the last grid relies on the root's bottom margin of 70.
        var root = new StackPanel
        {
            MaxWidth = 1080,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(48, 46, 48, 70),
            Spacing = 0
        };
        Content = root;

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildStatusCard());
        root.Children.Add(BuildStatsGrid());
        root.Children.Add(BuildActivityGrid());
        root.Children.Add(BuildSettingsGrid());
    }

    private Control BuildHeader()
    {
        var header = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 0,
            Margin = new Thickness(0, 0, 0, 38)
        };

        var eyebrowIcon = CreateIcon("IcoAgent", 14);
        // The cast throws at build time if the key holds something other than a brush, while a
        // missing key or no Application yields null.
        eyebrowIcon.Foreground = (IBrush?)FindStaticResource("BrandMagentaBrush");

        var eyebrowText = new TextBlock();
        eyebrowText.Classes.Add("eyebrow-text");
        // The Upper converter is looked up once here. If it is not found, the Converter stays null
        // and the binding shows the localized text unchanged.
        eyebrowText.Bind(TextBlock.TextProperty, new Binding("Loc.AgentEyebrow")
        {
            Converter = (IValueConverter?)FindStaticResource("Upper")
        });

        var eyebrow = new Border
        {
            Margin = new Thickness(0, 0, 0, 14),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { eyebrowIcon, eyebrowText }
            }
        };
        eyebrow.Classes.Add("eyebrow");
        header.Children.Add(eyebrow);

        // The title is split into two TextBlocks so that only the second half is painted with
        // BrandGrad. The panel's Spacing of 9 stands in for the gap between the two words.
        var secondTitle = CreateBoundText("Loc.AgentITitle2", "page-title");
        secondTitle.Foreground = (IBrush?)FindStaticResource("BrandGrad");
        header.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 9,
            Children = { CreateBoundText("Loc.AgentITitle1", "page-title"), secondTitle }
        });

        var subtitle = CreateBoundText("Loc.AgentISub", "page-sub");
        subtitle.Margin = new Thickness(0, 12, 0, 0);
        header.Children.Add(subtitle);

        return header;
    }

    private Control BuildStatusCard()
    {
        // Column layout: 46 px for the badge (matching the badge's fixed 46 px size), a 20 px gap,
        // a star column for the text that takes all remaining width, another 20 px gap, and an
        // Auto column that sizes to the button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("46,20,*,20,Auto") };

        // Both badges sit in column 0, which CreateStatusBadge sets. Because one is bound to
        // IsActive and the other to !IsActive, only the green check or the amber clock is ever
        // visible.
        grid.Children.Add(CreateStatusBadge("OkSoftBg", "OkSoftBorder", "IsActive", "IcoCheckCircle", "OkCol"));
        grid.Children.Add(CreateStatusBadge("WarnSoftBg", "WarnSoftBorder", "!IsActive", "IcoClock", "WarnCol"));

        // Only the active dot gets the "pulse" class, so whatever style targets .pulse animates
        // the running state and never the paused one.
        var activeDot = CreateStatusDot("OkCol", "IsActive");
        activeDot.Classes.Add("pulse");

        var statusLabel = CreateBoundText("StatusLabel");
        statusLabel.FontSize = 17;
        statusLabel.FontWeight = FontWeight.ExtraBold;
        // The letter spacing is -1% of the font size: -0.17 / 17 = -0.01. The version number below
        // uses the same idea at -2%: -0.56 / 28 = -0.02.
        statusLabel.LetterSpacing = -0.17;
        BindDynamicResource(statusLabel, TextBlock.ForegroundProperty, "TextCol");

        var statusSubText = CreateBoundText("StatusSubText");
        statusSubText.FontSize = 13;
        BindDynamicResource(statusSubText, TextBlock.ForegroundProperty, "TextMid");

        var statusText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children = { activeDot, CreateStatusDot("WarnCol", "!IsActive"), statusLabel }
                },
                statusSubText
            }
        };
        Grid.SetColumn(statusText, 2);
        grid.Children.Add(statusText);

        // The clock shows while the agent is active and the zap shows while it is paused, so the
        // icon matches the action the button will take. The label text itself comes from
        // PauseResumeLabel.
        var pauseIcon = CreateIcon("IcoClock", 18);
        pauseIcon.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
        var resumeIcon = CreateIcon("IcoZap", 18);
        resumeIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsActive"));
        var pauseResumeLabel = CreateBoundText("PauseResumeLabel");
        pauseResumeLabel.VerticalAlignment = VerticalAlignment.Center;

        var pauseResumeButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                Children = { pauseIcon, resumeIcon, pauseResumeLabel }
            }
        };
        pauseResumeButton.Classes.Add("ghost");
        // The button's enabled state follows the bound command's CanExecute.
        pauseResumeButton.Bind(Button.CommandProperty, new Binding("PauseResumeCommand"));
        Grid.SetColumn(pauseResumeButton, 4);
        grid.Children.Add(pauseResumeButton);

        var card = new Border
        {
            Padding = new Thickness(28, 24, 28, 24),
            Margin = new Thickness(0, 0, 0, 20),
            Child = grid
        };
        card.Classes.Add("glass");
        return card;
    }

    private Control BuildStatsGrid()
    {
        // Four equal star columns are separated by 16 px gutters at indices 1, 3 and 5, which is
        // why the cards are placed at 0, 2, 4 and 6. At the 1080 px cap, each card gets (1080 −
        // 3·16) / 4 = 258 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*,16,*"),
            Margin = new Thickness(0, 0, 0, 20)
        };

        grid.Children.Add(CreateStatCard(0, "IcoImage", "PhotosToday", "Loc.AgentIToday"));
        grid.Children.Add(CreateStatCard(2, "IcoCalendar", "PhotosThisMonth", "Loc.AgentIMonth"));
        grid.Children.Add(CreateStatCard(4, "IcoMobile", "PairedDeviceCount", "Loc.AgentIDevices"));
        grid.Children.Add(CreateStatCard(6, "IcoClock", "LastTransferText", "Loc.AgentILast"));

        return grid;
    }

    private Control BuildActivityGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.25*,20,*"),
            Margin = new Thickness(0, 0, 0, 20)
        };

        var noTransfers = CreateBoundText("Loc.AgentINoTransfers");
        noTransfers.FontSize = 13;
        BindDynamicResource(noTransfers, TextBlock.ForegroundProperty, "TextDim");
        // The placeholder is driven by HasTransfers, not by the list's count. The list itself is
        // always present and simply renders nothing when empty, so the view model must keep
        // HasTransfers in step with Transfers.
        noTransfers.Bind(Visual.IsVisibleProperty, new Binding("!HasTransfers"));

        var transfers = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AgentTransferItemViewModel>((item, _) => CreateTransferItem(item))
        };
        transfers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Transfers"));

        var activityCard = CreateGlassCard(14, CreateSectionHeader("IcoHistory", "Loc.AgentIActT"), noTransfers, transfers);
        Grid.SetColumn(activityCard, 0);
        grid.Children.Add(activityCard);

        // The side column's spacing of 20 matches the grid gutter, so the gaps between cards look
        // the same in both directions.
        var sideColumn = new StackPanel
        {
            Spacing = 20,
            Children = { BuildDestinationCard(), BuildDevicesCard() }
        };
        Grid.SetColumn(sideColumn, 2);
        grid.Children.Add(sideColumn);

        return grid;
    }

    private Border BuildDestinationCard()
    {
        var destinationPath = CreateBoundText("DestinationPath", "mono");
        destinationPath.FontSize = 12.5;
        BindDynamicResource(destinationPath, TextBlock.ForegroundProperty, "TextMid");
        destinationPath.TextWrapping = TextWrapping.Wrap;
        // The path and the "unset" text alternate on HasDestination. The open button below has no
        // visibility binding, so it stays visible with no destination and only its command can
        // disable it.
        destinationPath.Bind(Visual.IsVisibleProperty, new Binding("HasDestination"));

        var destinationUnset = CreateBoundText("Loc.AgentIDestUnset");
        destinationUnset.FontSize = 12.5;
        BindDynamicResource(destinationUnset, TextBlock.ForegroundProperty, "TextDim");
        destinationUnset.Bind(Visual.IsVisibleProperty, new Binding("!HasDestination"));

        var openLabel = CreateBoundText("Loc.AgentIDestOpen");
        openLabel.VerticalAlignment = VerticalAlignment.Center;
        var openButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                Children = { CreateIcon("IcoFolder", 18), openLabel }
            }
        };
        openButton.Classes.Add("ghost");
        openButton.Bind(Button.CommandProperty, new Binding("OpenDestinationCommand"));

        var freeSpace = CreateBoundText("DestinationFreeText");
        freeSpace.FontSize = 12.5;
        freeSpace.FontWeight = FontWeight.Bold;
        BindDynamicResource(freeSpace, TextBlock.ForegroundProperty, "TextCol");

        var freeLabel = CreateBoundText("Loc.AgentIDestFree");
        freeLabel.FontSize = 12.5;
        BindDynamicResource(freeLabel, TextBlock.ForegroundProperty, "TextDim");

        var free = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { freeSpace, freeLabel }
        };
        // The free-space figure and its label hide together when there is no destination, so no
        // empty value is shown.
        free.Bind(Visual.IsVisibleProperty, new Binding("HasDestination"));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { openButton, free }
        };

        return CreateGlassCard(12, CreateSectionHeader("IcoFolder", "Loc.AgentIDestT"), destinationPath, destinationUnset, actions);
    }

    private Border BuildDevicesCard()
    {
        var noDevices = CreateBoundText("Loc.AgentINoDevices");
        noDevices.FontSize = 13;
        BindDynamicResource(noDevices, TextBlock.ForegroundProperty, "TextDim");
        noDevices.Bind(Visual.IsVisibleProperty, new Binding("!HasDevices"));

        var devices = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AgentDeviceItemViewModel>((item, _) => CreateDeviceItem(item))
        };
        devices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));

        return CreateGlassCard(14, CreateSectionHeader("IcoMobile", "Loc.AgentIDevT"), noDevices, devices);
    }

    private Control BuildSettingsGrid()
    {
        // This uses the same 1.25*,20,* split as the activity grid, so the settings and version
        // cards line up with the cards above them. It has no bottom margin because it is the last
        // section.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("1.25*,20,*") };

        // Each row's switch is bound to a boolean on the view model. Flipping a switch writes back
        // through the binding (see CreateSettingRow).
        var settingsCard = CreateGlassCard(14,
            CreateSectionHeader("IcoSettings", "Loc.AgentISetT"),
            CreateSettingRow("Loc.AgentISet1T", "Loc.AgentISet1D", "StartWithSession"),
            CreateSettingRow("Loc.AgentISet2T", "Loc.AgentISet2D", "NotifyOnArrival"),
            CreateSettingRow("Loc.AgentISet3T", "Loc.AgentISet3D", "SortOnArrival"));
        Grid.SetColumn(settingsCard, 0);
        grid.Children.Add(settingsCard);

        var versionHeader = CreateSectionHeader("IcoShield", "Loc.AgentIVerT");
        // This 6 px margin adds to the card's own spacing of 8, giving the header a 14 px gap
        // below it.
        versionHeader.Margin = new Thickness(0, 0, 0, 6);

        var installedVersion = CreateBoundText("InstalledVersionText", "gradText");
        installedVersion.FontSize = 28;
        installedVersion.FontWeight = FontWeight.ExtraBold;
        installedVersion.LetterSpacing = -0.56;

        // Both status texts show the same UpdateStatusText. They differ only in color and in which
        // state of IsUpdateAvailable makes them visible, so the text reads green when up to date
        // and amber when an update exists.
        var versionLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                installedVersion,
                CreateUpdateStatusText("OkCol", "!IsUpdateAvailable"),
                CreateUpdateStatusText("WarnCol", "IsUpdateAvailable")
            }
        };

        var checkLabel = CreateBoundText("Loc.AgentICheck");
        checkLabel.VerticalAlignment = VerticalAlignment.Center;
        var checkButton = new Button
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                Children = { CreateIcon("IcoRefresh", 18), checkLabel }
            }
        };
        checkButton.Classes.Add("ghost");
        checkButton.Bind(Button.CommandProperty, new Binding("CheckUpdatesCommand"));

        var versionCard = CreateGlassCard(8, versionHeader, versionLine, checkButton);
        Grid.SetColumn(versionCard, 2);
        grid.Children.Add(versionCard);

        return grid;
    }

    /// <summary>
    /// Places the badge in grid column 0 itself, so callers only add it to the grid. Visibility is
    /// bound to the given path, which may carry a "!" prefix to negate it.
    /// </summary>
    private static Border CreateStatusBadge(string backgroundKey, string borderKey, string visibilityPath, string iconKey, string colorKey)
    {
        var icon = CreateIcon(iconKey, 22);
        // PathIcon takes its Foreground from TemplatedControl. Binding it to a resource observable
        // lets the badge color follow theme changes.
        BindDynamicResource(icon, TemplatedControl.ForegroundProperty, colorKey);

        var badge = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Child = icon
        };
        BindDynamicResource(badge, Border.BackgroundProperty, backgroundKey);
        BindDynamicResource(badge, Border.BorderBrushProperty, borderKey);
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        Grid.SetColumn(badge, 0);
        return badge;
    }

    private static Ellipse CreateStatusDot(string fillKey, string visibilityPath)
    {
        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindDynamicResource(dot, Shape.FillProperty, fillKey);
        dot.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return dot;
    }

    /// <summary>
    /// Sets the card's grid column itself. Callers pass the even indices that fall between the
    /// gutter columns.
    /// </summary>
    private static Border CreateStatCard(int column, string iconKey, string valuePath, string labelPath)
    {
        var icon = CreateIcon(iconKey, 20);
        // This is a fixed color rather than a theme resource, so the stat icons do not change with
        // the theme as the other colors do.
        icon.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);

        var iconBox = new Border { Margin = new Thickness(0, 0, 0, 8), Child = icon };
        iconBox.Classes.Add("stat-ico");

        var card = new Border
        {
            Padding = new Thickness(24),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    iconBox,
                    CreateBoundText(valuePath, "stat-value"),
                    CreateBoundText(labelPath, "stat-label")
                }
            }
        };
        card.Classes.Add("glass");
        Grid.SetColumn(card, column);
        return card;
    }

    private static StackPanel CreateSectionHeader(string iconKey, string titlePath)
    {
        var icon = CreateIcon(iconKey, 18);
        icon.Foreground = (IBrush?)FindStaticResource("BrandMagentaBrush");

        var iconBox = new Border { Child = icon };
        iconBox.Classes.Add("sec-ico");

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { iconBox, CreateBoundText(titlePath, "section-title") }
        };
    }

    /// <summary>
    /// Columns *,18,Auto give the text all spare width so that long descriptions wrap, while the
    /// switch keeps its natural size at the right edge.
    /// </summary>
    private static Border CreateSettingRow(string titlePath, string descriptionPath, string valuePath)
    {
        var title = CreateBoundText(titlePath);
        title.FontSize = 14;
        title.FontWeight = FontWeight.Bold;
        BindDynamicResource(title, TextBlock.ForegroundProperty, "TextCol");

        var description = CreateBoundText(descriptionPath);
        description.FontSize = 12.5;
        description.LineHeight = 18;
        BindDynamicResource(description, TextBlock.ForegroundProperty, "TextMid");
        description.TextWrapping = TextWrapping.Wrap;

        var text = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { title, description }
        };
        Grid.SetColumn(text, 0);

        var toggle = new ToggleButton { VerticalAlignment = VerticalAlignment.Center };
        toggle.Classes.Add("switch");
        // ToggleButton.IsChecked binds two-way by default, so toggling writes the new value back
        // to the given view-model property.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(valuePath));
        Grid.SetColumn(toggle, 2);

        var row = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,18,Auto"),
                Children = { text, toggle }
            }
        };
        row.Classes.Add("row");
        return row;
    }

    private static TextBlock CreateUpdateStatusText(string colorKey, string visibilityPath)
    {
        var status = CreateBoundText("UpdateStatusText");
        status.FontSize = 12.5;
        status.FontWeight = FontWeight.Bold;
        BindDynamicResource(status, TextBlock.ForegroundProperty, colorKey);
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return status;
    }

    /// <summary>
    /// Children are added in argument order, so the first one (usually a section header) ends up on
    /// top. The spacing varies per card: 14 for lists, 12 for the destination card and 8 for the
    /// version card.
    /// </summary>
    private static Border CreateGlassCard(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);

        var card = new Border
        {
            Padding = new Thickness(28),
            Child = panel
        };
        card.Classes.Add("glass");
        return card;
    }

    /// <summary>
    /// The theme and geometry are read once when the icon is created. A missing geometry key leaves
    /// Data null, and the icon then draws nothing.
    /// </summary>
    private static PathIcon CreateIcon(string dataKey, double size) => new PathIcon
    {
        Theme = (ControlTheme?)FindStaticResource("StrokeIcon"),
        Width = size,
        Height = size,
        Data = (Geometry?)FindStaticResource(dataKey)
    };

    /// <summary>
    /// The binding path is resolved against whatever DataContext the TextBlock inherits. Building
    /// the controls before a DataContext exists is therefore fine, because the text fills in once
    /// one is set.
    /// </summary>
    private static TextBlock CreateBoundText(string path, string? cssClass = null)
    {
        var text = new TextBlock();
        if (cssClass != null)
        {
            text.Classes.Add(cssClass);
        }
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// Searches only the application's resources and returns null when there is no current
    /// Application or the key is absent. The value is a one-time snapshot, so it does not update
    /// when resources change.
    /// </summary>
    private static object? FindStaticResource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Unlike FindStaticResource, the observable resolves the key from the control's own position
    /// in the tree and re-emits whenever that resource changes, which lets colors follow theme
    /// switches.
    /// </summary>
    private static void BindDynamicResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
