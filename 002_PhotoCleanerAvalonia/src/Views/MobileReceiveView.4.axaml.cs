/*
 * Builds one paired-device row entirely in code and returns its outer Border. Inside is a
 * nine-column grid holding a badge, an info block, an inline rename editor and three action
 * buttons. Each control binds to the row's data context: DisplayName, MobileOs, LastSeenFormatted,
 * IsEditing, EditName and the edit and forget commands. Labels bind to
 * LocalizationManager.Instance instead. IsEditing switches the row between two states: when false,
 * the info block and the buttons show; when true, only the editor shows in the shared centre
 * column. The sync command is taken from the enclosing ItemsControl's context, not from the row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.Views;

public partial class MobileReceiveView : UserControl
{
    private partial class XamlClosure_17
    {
        // Row template for a paired mobile device.
        public static object Build_4(IServiceProvider serviceProvider)
        {
            // This looks a resource up once, when the row is built, so later theme changes do not
            // reach it, unlike the DynamicResourceExtension bindings below. It yields null if
            // there is no current Application or no match, and the as casts below turn a missing
            // or wrongly typed resource into null rather than an exception.
            static object? FindStaticResource(string key) => Application.Current?.FindResource(key);

            // Every icon shares the StrokeIcon theme, and size sets both width and height, so each
            // icon is square.
            static PathIcon CreateIcon(double size, string dataKey) => new PathIcon
            {
                Theme = FindStaticResource("StrokeIcon") as ControlTheme,
                Width = size,
                Height = size,
                Data = FindStaticResource(dataKey) as Geometry
            };

            // The key is used as the binding path on the shared LocalizationManager instance, so a
            // label shows whatever that object exposes under the key rather than any value on the
            // row.
            static Binding Localized(string key) => new Binding(key) { Source = LocalizationManager.Instance };

            var row = new Border { Padding = new Thickness(18, 14, 18, 14) };
            row.Classes.Add("row");

            // Columns by index: 0 is the 42 px badge, matching its width; 1 and 3 are 16 px gaps;
            // 2 is the star column that takes the remaining width for the info block or editor; 4,
            // 6 and 8 are the rename, forget and sync buttons, with 8 px gaps at 5 and 7.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("42,16,*,16,Auto,8,Auto,8,Auto")
            };
            row.Child = layout;

            // Device badge
            var badge = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new CornerRadius(12),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 0);
            // The gradient is a dynamic resource, so it follows theme changes. The icon brush on
            // the next lines is fixed at build time.
            badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrandGradSoft"));
            var deviceIcon = CreateIcon(20, "IcoMobile");
            deviceIcon.Foreground = FindStaticResource("BrandMagentaBrush") as IBrush;
            badge.Child = deviceIcon;
            layout.Children.Add(badge);

            // Name, platform and last sync
            var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(info, 2);
            // The info block and the editor both sit in column 2. They are bound to !IsEditing and
            // IsEditing, so exactly one of them is visible at a time.
            info.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            layout.Children.Add(info);

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            info.Children.Add(header);

            var displayName = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            displayName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextCol"));
            header.Children.Add(displayName);

            var osChip = new Border
            {
                CornerRadius = new CornerRadius(100),
                Padding = new Thickness(8, 2, 8, 2),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            osChip.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderCol"));
            // Only null hides the chip. Any string, including an empty one, keeps it shown.
            osChip.Bind(Visual.IsVisibleProperty, new Binding("MobileOs") { Converter = ObjectConverters.IsNotNull });
            var osText = new TextBlock { FontSize = 10.5, FontWeight = FontWeight.Bold };
            osText.Bind(TextBlock.TextProperty, new Binding("MobileOs"));
            osText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            osChip.Child = osText;
            header.Children.Add(osChip);

            var lastSync = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            info.Children.Add(lastSync);

            // The label, the ":" separator and the value are three separate blocks with 4 px
            // between each, so the localized text never has to carry the colon.
            var lastSyncLabel = new TextBlock { FontSize = 12.5 };
            lastSyncLabel.Bind(TextBlock.TextProperty, Localized("MobLastSync"));
            lastSyncLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            lastSync.Children.Add(lastSyncLabel);

            var separator = new TextBlock { Text = ":", FontSize = 12.5 };
            separator.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            lastSync.Children.Add(separator);

            var lastSeen = new TextBlock { FontSize = 12.5 };
            lastSeen.Bind(TextBlock.TextProperty, new Binding("LastSeenFormatted"));
            lastSeen.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDim"));
            lastSync.Children.Add(lastSeen);

            // Inline rename editor
            var editor = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,8,Auto,4,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(editor, 2);
            editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            layout.Children.Add(editor);

            // Text binds two-way by default, so typed text reaches EditName. With AcceptsReturn
            // off, Enter is not inserted into the box, which leaves it free for the key binding
            // below.
            var nameBox = new TextBox
            {
                FontSize = 13,
                Padding = new Thickness(10, 6, 10, 6),
                AcceptsReturn = false
            };
            Grid.SetColumn(nameBox, 0);
            nameBox.Bind(TextBox.TextProperty, new Binding("EditName"));
            // Enter runs the same SaveEditCommand as the check-mark button, so the keyboard and
            // the button save the same way.
            var saveOnEnter = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            // A KeyBinding has no data context of its own, so the command is read through the box.
            saveOnEnter.Bind(KeyBinding.CommandProperty, new Binding("DataContext.SaveEditCommand") { Source = nameBox });
            nameBox.KeyBindings.Add(saveOnEnter);
            editor.Children.Add(nameBox);

            var saveButton = new Button { Content = "✓" };
            Grid.SetColumn(saveButton, 2);
            saveButton.Classes.Add("primary");
            saveButton.Classes.Add("btn-sm");
            saveButton.Bind(Button.CommandProperty, new Binding("SaveEditCommand"));
            editor.Children.Add(saveButton);

            var cancelButton = new Button { Content = "✕" };
            Grid.SetColumn(cancelButton, 4);
            cancelButton.Classes.Add("ghost");
            cancelButton.Classes.Add("btn-sm");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelEditCommand"));
            editor.Children.Add(cancelButton);

            // Rename
            var renameButton = new Button();
            // The rename button is hidden while editing, because the editor carries its own save
            // and cancel buttons.
            Grid.SetColumn(renameButton, 4);
            renameButton.Classes.Add("icon-btn");
            renameButton.Bind(Button.CommandProperty, new Binding("StartEditCommand"));
            renameButton.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            renameButton.Bind(ToolTip.TipProperty, Localized("MobRename"));
            renameButton.Content = CreateIcon(16, "IcoRename");
            layout.Children.Add(renameButton);

            // Forget
            var forgetButton = new Button();
            // The forget button hides with the rename button, so no destructive action is offered
            // mid-rename.
            Grid.SetColumn(forgetButton, 6);
            forgetButton.Classes.Add("ghost");
            forgetButton.Classes.Add("btn-sm");
            forgetButton.Bind(Button.CommandProperty, new Binding("ForgetCommand"));
            forgetButton.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            var forgetContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            forgetContent.Children.Add(CreateIcon(16, "IcoTrash"));
            var forgetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            forgetText.Bind(TextBlock.TextProperty, Localized("MobForget"));
            forgetContent.Children.Add(forgetText);
            forgetButton.Content = forgetContent;
            layout.Children.Add(forgetButton);

            // Sync now
            var syncButton = new Button();
            Grid.SetColumn(syncButton, 8);
            syncButton.Classes.Add("primary");
            syncButton.Classes.Add("btn-sm");
            // Walks up to the nearest ItemsControl ancestor and binds to StartSyncCommand on that
            // ancestor's DataContext. The row's own context is not used for this. No
            // CommandParameter is set here.
            syncButton.Bind(Button.CommandProperty, new Binding("DataContext.StartSyncCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            syncButton.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            var syncContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            var syncIcon = CreateIcon(16, "IcoRefresh");
            // The icon uses a fixed white brush instead of a theme resource, so its colour stays
            // the same across themes.
            syncIcon.Foreground = Brushes.White;
            syncContent.Children.Add(syncIcon);
            var syncText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            syncText.Bind(TextBlock.TextProperty, Localized("MobSyncNow"));
            syncContent.Children.Add(syncText);
            syncButton.Content = syncContent;
            layout.Children.Add(syncButton);

            // The caller receives the Border as the root of the row. The grid and all child
            // controls hang beneath it.
            return row;
        }
    }
}
