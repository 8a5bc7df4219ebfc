/*
 * Builds the messages page's control tree in code and sets it as the view's content: a centered
 * column holding a header, a toolbar card, an empty-state card and a list of message groups. The
 * toolbar card holds filter pills, action buttons, a strip of kind filters and an online-status
 * row. Almost every text, count, flag and command comes from a binding with no Source, so it
 * resolves against whatever DataContext the view inherits later. Icons, brushes and converters are
 * instead fetched once by key through FindStaticResource, which tries the view and then the
 * application. Local helpers build the repeated icon, text, pill and button shapes, and the method
 * ends by attaching a name scope to the root.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views {
    public partial class MessagesView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Each call builds a new page and assigns it to root.Content, replacing any earlier tree.
        /// The services argument is used only to build item panels and item templates through
        /// XamlClosure_15.
        /// </summary>
        private static void vn(IServiceProvider services, MessagesView root)
        {
            // Theme and Data are read once when the icon is made, so they do not follow later
            // resource changes. If a key is missing or holds another type, the `as` casts leave
            // the property null instead of throwing.
            PathIcon CreateIcon(double size, string dataKey)
            {
                return new PathIcon
                {
                    Theme = FindStaticResource(root, "StrokeIcon") as ControlTheme,
                    Width = size,
                    Height = size,
                    Data = FindStaticResource(root, dataKey) as Geometry
                };
            }

            // With no Source, a dotted path walks the inherited DataContext. For example,
            // "Loc.MsgTitle1" reads Loc and then MsgTitle1 on that object.
            TextBlock CreateBoundText(string path)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding(path));
                return text;
            }

            // All three pills share SelectFilterCommand and differ only by CommandParameter. The
            // view model therefore tells the filters apart by the strings "all", "unread" and
            // "read", while activePath decides which pill looks selected.
            Button CreateFilterPill(string activePath, string parameter, string labelPath, string countPath)
            {
                var button = new Button { CommandParameter = parameter };
                button.Classes.Add("pill");
                // The "selected" class is present only while the bound value is true, which is how
                // exactly one pill can be styled as active.
                button.BindClass("selected", new Binding(activePath), null);
                button.Bind(Button.CommandProperty, new Binding("SelectFilterCommand"));

                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                var label = CreateBoundText(labelPath);
                label.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(label);

                // The badge shows the count at countPath, for example UnreadCount for the unread
                // pill.
                var count = new Border { Child = CreateBoundText(countPath) };
                count.Classes.Add("pill-count");
                content.Children.Add(count);

                button.Content = content;
                return button;
            }

            // A null enabledPath leaves enabling to the bound command alone, as with the refresh
            // button. A non-null foregroundKey colours both the icon and the label through a
            // dynamic resource, so that colour follows theme changes.
            Button CreateActionButton(string commandPath, string? enabledPath, string iconKey, string labelPath, string? foregroundKey)
            {
                var button = new Button();
                button.Classes.Add("ghost");
                button.Classes.Add("btn-sm");
                button.Bind(Button.CommandProperty, new Binding(commandPath));
                if (enabledPath != null)
                    button.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));

                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                var icon = CreateIcon(15, iconKey);
                if (foregroundKey != null)
                    icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
                content.Children.Add(icon);

                var label = CreateBoundText(labelPath);
                label.VerticalAlignment = VerticalAlignment.Center;
                if (foregroundKey != null)
                    label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
                content.Children.Add(label);

                button.Content = content;
                return button;
            }

            root.Classes.Add("page");

            // MaxWidth caps the column at 1080 on wide windows, while Stretch lets it shrink with
            // narrow ones.
            var page = new StackPanel
            {
                MaxWidth = 1080.0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(48, 46, 48, 70),
                Spacing = 22
            };
            root.Content = page;

            // Header
            var header = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 16)
            };
            page.Children.Add(header);

            var eyebrow = new Border { Margin = new Thickness(0, 0, 0, 14) };
            eyebrow.Classes.Add("eyebrow");
            var eyebrowRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var eyebrowIcon = CreateIcon(14, "IcoMail");
            eyebrowIcon.Foreground = FindStaticResource(root, "BrandMagentaBrush") as IBrush;
            eyebrowRow.Children.Add(eyebrowIcon);
            var eyebrowText = new TextBlock();
            eyebrowText.Classes.Add("eyebrow-text");
            // The "Upper" converter is looked up statically. If that key is missing, Converter is
            // null and the localized text shows unchanged.
            eyebrowText.Bind(TextBlock.TextProperty, new Binding("Loc.MsgEyebrow")
            {
                Converter = FindStaticResource(root, "Upper") as IValueConverter
            });
            eyebrowRow.Children.Add(eyebrowText);
            eyebrow.Child = eyebrowRow;
            header.Children.Add(eyebrow);

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 9
            };
            var title1 = CreateBoundText("Loc.MsgTitle1");
            title1.Classes.Add("page-title");
            titleRow.Children.Add(title1);
            var title2 = CreateBoundText("Loc.MsgTitle2");
            title2.Classes.Add("page-title");
            // Only the second half of the title gets the brand gradient, which splits the heading
            // into two colours.
            title2.Foreground = FindStaticResource(root, "BrandGrad") as IBrush;
            titleRow.Children.Add(title2);
            header.Children.Add(titleRow);

            var subtitle = CreateBoundText("Loc.MsgSub");
            subtitle.Classes.Add("page-sub");
            subtitle.Margin = new Thickness(0, 12, 0, 0);
            subtitle.TextWrapping = TextWrapping.Wrap;
            subtitle.TextAlignment = TextAlignment.Center;
            header.Children.Add(subtitle);

            // Toolbar card
            var toolbarCard = new Border { Padding = new Thickness(20, 20, 20, 20) };
            toolbarCard.Classes.Add("glass");
            page.Children.Add(toolbarCard);

            var toolbar = new StackPanel { Spacing = 14 };
            toolbarCard.Child = toolbar;

            // The star column gives the pills all remaining width, and the auto column sizes to
            // the buttons, keeping the actions at the right edge.
            var filterGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto)
                }
            };
            toolbar.Children.Add(filterGrid);

            var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            Grid.SetColumn(pills, 0);
            pills.Children.Add(CreateFilterPill("IsFilterAllActive", "all", "Loc.MsgFilterAll", "TotalCount"));
            pills.Children.Add(CreateFilterPill("IsFilterUnreadActive", "unread", "Loc.MsgFilterUnread", "UnreadCount"));
            pills.Children.Add(CreateFilterPill("IsFilterReadActive", "read", "Loc.MsgFilterRead", "ReadCount"));
            filterGrid.Children.Add(pills);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Grid.SetColumn(actions, 1);
            // The CanMarkAllRead and CanClearRead bindings disable these buttons whenever the view
            // model reports nothing to act on.
            actions.Children.Add(CreateActionButton("MarkAllReadCommand", "CanMarkAllRead", "IcoCheck", "Loc.MsgMarkAllRead", null));
            actions.Children.Add(CreateActionButton("ClearReadCommand", "CanClearRead", "IcoTrash", "Loc.MsgClearRead", null));
            // Only "clear all" passes DangerCol, so it alone is drawn in the danger colour.
            actions.Children.Add(CreateActionButton("ClearAllCommand", "CanClearAll", "IcoTrash", "Loc.MsgClearAll", "DangerCol"));
            filterGrid.Children.Add(actions);

            // Each entry in KindFilters is laid out with the panel and template from
            // XamlClosure_15. The whole strip is hidden while HasMessages is false, so kind
            // filters never show over an empty list.
            var kindFilters = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_15.Build_1(services)),
                ItemTemplate = new FuncDataTemplate<MessageKindFilterViewModel>((_, _) => (Control)XamlClosure_15.Build_2(services))
            };
            kindFilters.Bind(ItemsControl.ItemsSourceProperty, new Binding("KindFilters"));
            kindFilters.Bind(Visual.IsVisibleProperty, new Binding("HasMessages"));
            toolbar.Children.Add(kindFilters);

            // A one-pixel-high border serves as the rule between filters and status. Its BorderCol
            // background is dynamic, so it tracks the theme.
            var divider = new Border { Height = 1 };
            divider.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BorderCol"));
            toolbar.Children.Add(divider);

            var statusGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto)
                }
            };
            toolbar.Children.Add(statusGrid);

            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(status, 0);
            var statusIcon = CreateIcon(14, "IcoGlobe");
            // The status icon and the eyebrow icon share the static BrandMagentaBrush, while the
            // status text uses the dynamic TextMid.
            statusIcon.Foreground = FindStaticResource(root, "BrandMagentaBrush") as IBrush;
            status.Children.Add(statusIcon);
            var statusText = CreateBoundText("OnlineStatusText");
            statusText.FontSize = 12.5;
            statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMid"));
            statusText.VerticalAlignment = VerticalAlignment.Center;
            status.Children.Add(statusText);
            statusGrid.Children.Add(status);

            // No enabledPath is passed, so refresh stays enabled whenever its command allows it.
            var refreshButton = CreateActionButton("RefreshCommand", null, "IcoRefresh", "Loc.MsgRefresh", null);
            Grid.SetColumn(refreshButton, 1);
            statusGrid.Children.Add(refreshButton);

            // Empty state
            var emptyCard = new Border { Padding = new Thickness(34, 34, 34, 34) };
            emptyCard.Classes.Add("glass");
            // Only IsEmpty controls this card. The groups list below has no visibility binding and
            // stays in the page, so it must be empty itself when the notice shows.
            emptyCard.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
            var emptyContent = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 12 };
            var emptyIcon = CreateIcon(34, "IcoMail");
            emptyIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            emptyContent.Children.Add(emptyIcon);
            var emptyText = CreateBoundText("Loc.MsgEmpty");
            emptyText.FontSize = 14;
            emptyText.FontWeight = FontWeight.SemiBold;
            emptyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            emptyText.HorizontalAlignment = HorizontalAlignment.Center;
            emptyContent.Children.Add(emptyText);
            emptyCard.Child = emptyContent;
            page.Children.Add(emptyCard);

            // Message groups
            var groups = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<MessageGroupViewModel>((_, _) => (Control)XamlClosure_15.Build_3(services))
            };
            groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
            page.Children.Add(groups);

            // Complete marks the scope as finished. No control is registered in it here, so a name
            // lookup from root finds nothing within this page.
            var nameScope = new NameScope();
            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// The lookup tries root's own resource chain first and then the application's resources.
        /// It returns null when neither holds the key or no Application.Current exists, and
        /// callers' `as` casts then pass that null on.
        /// </summary>
        private static object? FindStaticResource(MessagesView root, string key)
        {
            if (root.TryFindResource(key, out var value))
                return value;
            return Application.Current?.FindResource(key);
        }
    }
}
