/*
 * Builds one library-folder row in code (the ItemTemplate of .2's library table); a double-tap on
 * a row starts its rename (OnRowDoubleTapped, DirectoryStatisticsView.axaml.cs). Every binding in a row resolves against that row's own data context, except the pool
 * badge text, which reads from the localization manager. Flags on the row item (IsDefault,
 * IsRenaming, IsPool, IsScanning) switch parts of the row between pairs of mutually exclusive
 * states. Small helpers build icons, buttons, key bindings and statistic cells. Theme resources
 * are fetched either once (Resource) or as a live binding (BindResource).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.Views
{
    // Code-behind for DirectoryStatisticsView
    public partial class DirectoryStatisticsView : UserControl
    {
        // One library row: icon, name, badge and path (or the rename editor), statistics and actions
        private Control CreateLibraryRow()
        {
            var row = new Border();
            row.Classes.Add("row");
            row.Margin = new Thickness(0, 0, 0, 10);
            row.BindClass("default", new Binding("IsDefault"), null);
            // Listening on both Direct and Bubble means a double-tap on any child of the row, not
            // just on the Border itself, reaches the handler.
            row.AddHandler(DoubleTappedEvent, OnRowDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Column 0 takes the remaining width for identity. Columns 1 to 3 are fixed 90/90/150
            // slots for the statistics. The auto column added next holds the actions.
            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,90,90,150") };
            // SharedSizeGroup gives the actions column the same width in every row inside a
            // shared-size scope, so the statistic columns line up from row to row.
            layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "LibActions" });
            row.Child = layout;

            // Inner grid: a 42-pixel avatar, a 12-pixel gap, then the name and path, or the rename
            // editor, in the star column.
            var identity = new Grid { ColumnDefinitions = new ColumnDefinitions("42,12,*") };
            Grid.SetColumn(identity, 0);
            layout.Children.Add(identity);

            // Both avatar borders are stacked in this panel. The IsDefault and !IsDefault bindings
            // make sure exactly one of them shows.
            var avatar = new Panel { Width = 42, Height = 42 };
            Grid.SetColumn(avatar, 0);
            identity.Children.Add(avatar);

            var defaultAvatar = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Resource<IBrush>("BrandGrad"),
                BoxShadow = BoxShadows.Parse("0 8 18 -10 #D9E0218A"),
                Child = new Path
                {
                    Data = Resource<Geometry>("IcoStar"),
                    Fill = Brushes.White,
                    Stretch = Stretch.Uniform,
                    Width = 18,
                    Height = 18
                }
            };
            defaultAvatar.Bind(IsVisibleProperty, new Binding("IsDefault"));
            avatar.Children.Add(defaultAvatar);

            var folderIcon = StrokeIcon("IcoFolder", 18);
            folderIcon.Foreground = Resource<IBrush>("BrandMagentaBrush");
            var folderAvatar = new Border
            {
                CornerRadius = new CornerRadius(12),
                Child = folderIcon
            };
            // BrandGradSoft differs per theme variant, so it is bound rather than read once.
            BindResource(folderAvatar, Border.BackgroundProperty, "BrandGradSoft");
            // The leading "!" in the binding path negates the boolean, so this is the opposite of
            // the star avatar's condition.
            folderAvatar.Bind(IsVisibleProperty, new Binding("!IsDefault"));
            avatar.Children.Add(folderAvatar);

            var nameText = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 8, 0) };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            BindResource(nameText, TextBlock.ForegroundProperty, "TextCol");

            var poolText = new TextBlock();
            // Source replaces the row as the binding source, so this text comes from the shared
            // localization instance rather than from a Loc property on the row item.
            poolText.Bind(TextBlock.TextProperty, new Binding("LibLayoutPoolBadge") { Source = LocalizationManager.Instance });
            var poolBadge = new Border { VerticalAlignment = VerticalAlignment.Center, Child = poolText };
            poolBadge.Classes.Add("lib-badge");
            poolBadge.Bind(IsVisibleProperty, new Binding("IsPool"));

            var pathText = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
            pathText.Classes.Add("mono");
            pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
            BindResource(pathText, TextBlock.ForegroundProperty, "TextDim");

            var details = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 };
            Grid.SetColumn(details, 2);
            // Both details and renameEditor sit in column 2. IsRenaming shows one and hides the
            // other, so the name is swapped in place for the editor.
            details.Bind(IsVisibleProperty, new Binding("!IsRenaming"));
            details.Children.Add(new WrapPanel { Children = { nameText, poolBadge } });
            details.Children.Add(pathText);
            identity.Children.Add(details);

            var renameEditor = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,Auto,6,Auto"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(renameEditor, 2);
            renameEditor.Bind(IsVisibleProperty, new Binding("IsRenaming"));

            var renameBox = new TextBox();
            Grid.SetColumn(renameBox, 0);
            renameBox.Classes.Add("mono");
            renameBox.Bind(TextBox.TextProperty, new Binding("RenameText"));
            renameBox.Bind(TextBox.WatermarkProperty, new Binding("RenamePlaceholder"));
            // Enter confirms and Escape cancels while the text box has focus.
            renameBox.KeyBindings.Add(KeyCommand(renameBox, "Enter", "ConfirmRenameCommand"));
            renameBox.KeyBindings.Add(KeyCommand(renameBox, "Escape", "CancelRenameCommand"));
            renameEditor.Children.Add(renameBox);

            var confirmButton = IconButton("ConfirmRenameCommand", "Loc.LibSaveName", StrokeIcon("IcoTick", 16));
            Grid.SetColumn(confirmButton, 2);
            renameEditor.Children.Add(confirmButton);

            // A null tip means this button gets no tooltip binding.
            var cancelButton = IconButton("CancelRenameCommand", null, StrokeIcon("IcoX", 16));
            Grid.SetColumn(cancelButton, 4);
            renameEditor.Children.Add(cancelButton);
            identity.Children.Add(renameEditor);

            // The column arguments 1 to 3 match the 90, 90 and 150 columns of the layout grid.
            layout.Children.Add(StatText(1, "TotalPhotosText", 17, FontWeight.ExtraBold, "OkCol"));
            layout.Children.Add(StatText(2, "TotalVideosText", 17, FontWeight.ExtraBold, "OkCol"));
            layout.Children.Add(StatText(3, "YearRangeText", 15, FontWeight.Bold, "TextCol"));

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            Grid.SetColumn(actions, 4);
            // The actions are hidden during a rename, so the only commands on offer are confirm
            // and cancel in the editor.
            actions.Bind(IsVisibleProperty, new Binding("!IsRenaming"));

            var rescanButton = IconButton("RescanCommand", "Loc.LibRescan", StrokeIcon("IcoRefresh", 16));
            // Rescan is disabled while IsScanning is true.
            rescanButton.Bind(IsEnabledProperty, new Binding("!IsScanning"));
            actions.Children.Add(rescanButton);
            actions.Children.Add(IconButton("StartRenameCommand", "Loc.LibRename", StrokeIcon("IcoRename", 16)));
            actions.Children.Add(IconButton("OpenFolderCommand", "Loc.SyncOpenFolder", StrokeIcon("IcoFolder", 16)));
            actions.Children.Add(IconButton("ViewPhotosCommand", "Loc.LibViewPhotos", StrokeIcon("IcoImage", 16)));

            var defaultText = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.Bold, Foreground = Resource<IBrush>("BrandMagentaBrush") };
            defaultText.Bind(TextBlock.TextProperty, new Binding("Loc.LibDefault"));
            var defaultBadge = new Border
            {
                Background = Resource<IBrush>("BrandGradSoft"),
                BorderBrush = Resource<IBrush>("BrandMagentaBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new Path
                        {
                            Data = Resource<Geometry>("IcoStar"),
                            Fill = Resource<IBrush>("BrandMagentaBrush"),
                            Stretch = Stretch.Uniform,
                            Width = 12,
                            Height = 12
                        },
                        defaultText
                    }
                }
            };
            // The default badge and the set-default button below have opposite bindings, so a row
            // shows either its default status or the button that makes it default.
            defaultBadge.Bind(IsVisibleProperty, new Binding("IsDefault"));
            actions.Children.Add(defaultBadge);

            var setDefaultText = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            setDefaultText.Bind(TextBlock.TextProperty, new Binding("Loc.LibSetDefault"));
            var setDefaultButton = new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { StrokeIcon("IcoStar", 14), setDefaultText }
                }
            };
            setDefaultButton.Classes.Add("ghost");
            setDefaultButton.Classes.Add("btn-sm");
            setDefaultButton.Bind(Button.CommandProperty, new Binding("SetDefaultCommand"));
            setDefaultButton.Bind(IsVisibleProperty, new Binding("!IsDefault"));
            actions.Children.Add(setDefaultButton);

            var trashIcon = StrokeIcon("IcoTrash", 16);
            // The danger colour is bound as a resource rather than set once, so the icon follows
            // theme changes.
            BindResource(trashIcon, PathIcon.ForegroundProperty, "DangerCol");
            actions.Children.Add(IconButton("DeleteCommand", "Loc.LibDelete", trashIcon));
            layout.Children.Add(actions);

            return row;
        }

        /// <summary>
        /// The table's rows panel; a shared-size scope so the actions column lines up across rows.
        /// </summary>
        private static Panel CreateRowsPanel()
        {
            var panel = new StackPanel();
            Grid.SetIsSharedSizeScope(panel, true);
            return panel;
        }

        /// <summary>
        /// Looks a resource up once, through this control's resource chain. It returns null if the
        /// key is missing or the resource is not of type T, and it does not update if the resource
        /// changes later.
        /// </summary>
        private T? Resource<T>(string key) where T : class => this.FindResource(key) as T;

        /// <summary>
        /// Builds an icon with the StrokeIcon theme and the geometry stored under iconKey. For
        /// example, StrokeIcon("IcoTick", 16) gives a 16×16 tick.
        /// </summary>
        private PathIcon StrokeIcon(string iconKey, double size) => new PathIcon
        {
            Theme = Resource<ControlTheme>("StrokeIcon"),
            Width = size,
            Height = size,
            Data = Resource<Geometry>(iconKey)
        };

        /// <summary>
        /// Builds a button whose command binds to the named command on the row item, plus an
        /// optional tooltip bound to the given path.
        /// </summary>
        private static Button IconButton(string command, string? tip, PathIcon icon)
        {
            var button = new Button { Content = icon };
            button.Classes.Add("icon-btn");
            button.Bind(Button.CommandProperty, new Binding(command));
            if (tip != null) button.Bind(ToolTip.TipProperty, new Binding(tip));
            return button;
        }

        /// <summary>
        /// A KeyBinding is not a visual child, so it has no data context of its own. The anchor
        /// control is the binding's source, so the command path resolves against its data context.
        /// </summary>
        private static KeyBinding KeyCommand(Control anchor, string gesture, string command)
        {
            // The gesture string is parsed into a key gesture, for example "Escape" gives the
            // Escape key with no modifiers.
            var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
            keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + command) { Source = anchor });
            return keyBinding;
        }

        /// <summary>
        /// Builds one right-aligned statistic cell. It places the cell in the given grid column,
        /// binds its text to path on the row item, and binds its colour to the live resource
        /// foregroundKey.
        /// </summary>
        private static TextBlock StatText(int column, string path, double fontSize, FontWeight weight, string foregroundKey)
        {
            var text = new TextBlock
            {
                FontSize = fontSize,
                FontWeight = weight,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(text, column);
            text.Bind(TextBlock.TextProperty, new Binding(path));
            BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
            return text;
        }
    }
}
