/*
 * Builds this view's controls in code: a wrapping panel, a filter pill button and a message group
 * section. Each call returns a new object, so every item gets its own tree. All bindings name
 * properties of whatever data context the host assigns, so they resolve only once a view model is
 * attached. The service provider is passed along so static resources and nested item templates can
 * be looked up.
 */
namespace PhotoCleaner.Avalonia.Views;

using System;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Media;
using global::Avalonia.Styling;
using global::PhotoCleaner.Avalonia.ViewModels;

public partial class MessagesView : UserControl
{
    private partial class XamlClosure_15
    {
        /// <summary>
        /// Returns a fresh panel on every call, because an Avalonia control can have only one
        /// parent and cannot be shared between item hosts.
        /// </summary>
        public static object Build_1(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object Build_2(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("pill");
            // Each class follows its own bool property, so if more than one kind flag is true,
            // several kind classes are set at once. Styles matching "pill" together with these
            // classes decide how the pill looks.
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.BindClass("lib", new Binding("IsKindLib"), null);
            button.BindClass("sync", new Binding("IsKindSync"), null);
            button.BindClass("device", new Binding("IsKindDevice"), null);
            button.BindClass("update", new Binding("IsKindUpdate"), null);
            button.BindClass("organize", new Binding("IsKindOrganize"), null);
            button.BindClass("import", new Binding("IsKindImport"), null);
            button.BindClass("trial", new Binding("IsKindTrial"), null);
            // Clicking runs the item's own SelectCommand, and no command parameter is passed.
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            button.Margin = new Thickness(0d, 0d, 10d, 6d);

            var content = new StackPanel();
            button.Content = content;
            content.Orientation = Orientation.Horizontal;
            content.Spacing = 7d;

            var icon = new PathIcon();
            content.Children.Add(icon);
            // The theme is resolved once at build time from the provider, so later changes to the
            // resource are not picked up, unlike the dynamic brushes in the group header.
            icon.Theme = (ControlTheme?)new StaticResourceExtension("StrokeIcon").ProvideValue(serviceProvider);
            icon.Width = 14d;
            icon.Height = 14d;
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            icon.VerticalAlignment = VerticalAlignment.Center;

            var label = new TextBlock();
            content.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.VerticalAlignment = VerticalAlignment.Center;

            var countPill = new Border();
            content.Children.Add(countPill);
            countPill.Classes.Add("pill-count");

            var countText = new TextBlock();
            countPill.Child = countText;
            // Count is bound without a format, so it shows the value's plain text.
            countText.Bind(TextBlock.TextProperty, new Binding("Count"));

            return button;
        }

        public static object Build_3(IServiceProvider serviceProvider)
        {
            var group = new StackPanel();
            group.Spacing = 10d;
            group.Margin = new Thickness(0d, 6d, 0d, 18d);

            var header = new WrapPanel();
            group.Children.Add(header);
            header.Margin = new Thickness(4d, 0d, 0d, 0d);

            var title = new TextBlock();
            header.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.FontSize = 13.5d;
            title.FontWeight = FontWeight.Bold;
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMid"));
            title.LetterSpacing = 0.4d;

            var count = new TextBlock();
            header.Children.Add(count);
            // The leading space in the format keeps the count apart from the title, since the wrap
            // panel adds no spacing; a count of 5 shows " 5".
            count.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = " {0}" });
            count.FontSize = 13.5d;
            count.FontWeight = FontWeight.SemiBold;
            count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));

            var items = new ItemsControl();
            group.Children.Add(items);
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            // Each message item is built by Build_4 with the same provider. The template ignores
            // its arguments, and its bindings resolve against the item set as its data context.
            items.ItemTemplate = new FuncDataTemplate<MessageItemViewModel>((_, _) => (Control)Build_4(serviceProvider));

            return group;
        }
    }
}
