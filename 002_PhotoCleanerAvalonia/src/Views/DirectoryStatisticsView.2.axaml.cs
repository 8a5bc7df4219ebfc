/*
 * Builds the whole library overview page in code instead of markup. The page has a centred header,
 * three total cards, a library table, a floating action bar, a toast and an add-library dialog.
 * All of them sit in one grid cell that is sized to the visible viewport. Nearly every text,
 * visibility, command and flag is a path binding against the DataContext, so the view holds no
 * state of its own. Colours come from two helpers: one reads a resource once at build time, the
 * other keeps a brush bound to its resource so it tracks later changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.ViewModels;
namespace PhotoCleaner.Avalonia.Views
{
    public partial class DirectoryStatisticsView : UserControl
    {
        /// <summary>
        /// Everything is created here at construction, before the control has a parent, which is
        /// why resource lookups in this class fall back to the application.
        /// </summary>
        public DirectoryStatisticsView()
        {
            BuildLayout();
        }

        /// <summary>
        /// The root grid's height is tied to the nearest ancestor ScrollViewer's viewport. Its
        /// single cell then spans exactly the visible area, and the bottom-aligned action bar and
        /// toast stay at the visible bottom instead of the bottom of the content. The binding
        /// resolves only when such an ancestor exists.
        /// </summary>
        private void BuildLayout()
        {
            Classes.Add("page");

            var root = new Grid { RowDefinitions = new RowDefinitions("*") };
            root.Bind(Layoutable.HeightProperty, new Binding("Viewport.Height")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ScrollViewer) }
            });
            Content = root;

            // The body grid has no row or column definitions, so all four children overlap in one
            // cell. Later children draw on top: the dialog overlay covers everything, and the bar
            // and toast float over the scrolled page.
            var body = new Grid();
            Grid.SetRow(body, 0);
            root.Children.Add(body);

            body.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = BuildPage()
            });
            body.Children.Add(BuildActionBar());
            body.Children.Add(BuildToast());
            body.Children.Add(BuildAddLibraryDialog());
        }

        /// <summary>
        /// The 110 px bottom margin keeps the last table row clear of the floating bar. The bar
        /// takes 44 button + 2×8 padding + 2×1 border = 62 px, plus its 20 px margin, so 82 px in
        /// all.
        /// </summary>
        private Control BuildPage()
        {
            var page = new StackPanel
            {
                MaxWidth = 1080,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(48, 46, 48, 110),
                Spacing = 0
            };
            page.Children.Add(BuildHeader());
            page.Children.Add(BuildStatCards());
            page.Children.Add(BuildLibraryTable());
            return page;
        }

        /// <summary>
        /// The header has an uppercase eyebrow with an icon, a two-part title and a subtitle, all
        /// bound to localized strings.
        /// </summary>
        private Control BuildHeader()
        {
            var header = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 38)
            };

            var eyebrowIcon = CreateIcon("IcoDirectories", 14);
            eyebrowIcon.Foreground = Resource("BrandMagentaBrush") as IBrush;
            var eyebrowText = new TextBlock();
            eyebrowText.Classes.Add("eyebrow-text");
            // The converter is read from the "Upper" resource. If that resource is missing or is
            // not a converter, the cast yields null and the text shows unconverted.
            BindPath(eyebrowText, TextBlock.TextProperty, "Loc.DirEyebrow", Resource("Upper") as IValueConverter);
            var eyebrowRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            eyebrowRow.Children.Add(eyebrowIcon);
            eyebrowRow.Children.Add(eyebrowText);
            var eyebrow = new Border { Margin = new Thickness(0, 0, 0, 14), Child = eyebrowRow };
            eyebrow.Classes.Add("eyebrow");
            header.Children.Add(eyebrow);

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 9
            };
            titleRow.Children.Add(CreateBoundText("Loc.DirLibTitle1", "page-title"));
            // The title is split into two text blocks so that only the second part can take the
            // gradient brush.
            var accentTitle = CreateBoundText("Loc.DirLibTitle2", "page-title");
            accentTitle.Foreground = Resource("BrandGrad") as IBrush;
            titleRow.Children.Add(accentTitle);
            header.Children.Add(titleRow);

            var subtitle = CreateBoundText("Loc.DirLibSub", "page-sub");
            subtitle.Margin = new Thickness(0, 12, 0, 0);
            header.Children.Add(subtitle);

            return header;
        }

        /// <summary>
        /// Cards occupy columns 0, 2 and 4, and columns 1 and 3 are 16 px gutters. At the full 1080
        /// px width each card gets (1080 − 32) / 3 ≈ 349 px.
        /// </summary>
        private Control BuildStatCards()
        {
            var cards = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*"),
                Margin = new Thickness(0, 0, 0, 24)
            };
            cards.Children.Add(CreateStatCard(0, "IcoDirectories", "TotalLibraries", "Loc.DirLibCount"));
            cards.Children.Add(CreateStatCard(2, "IcoCamera", "TotalPhotosOrganized", "Loc.DirLibTotalPhotos"));
            cards.Children.Add(CreateStatCard(4, "IcoVideo", "TotalVideosOrganized", "Loc.DirVideos"));
            return cards;
        }

        /// <summary>
        /// Each card stacks an icon, a value and a label. The value and label are bound straight to
        /// the given DataContext paths, so the caller chooses which total each card shows.
        /// </summary>
        private Control CreateStatCard(int column, string iconKey, string valuePath, string labelPath)
        {
            var icon = CreateIcon(iconKey, 20);
            icon.Foreground = Brushes.White;
            var iconBox = new Border { Margin = new Thickness(0, 0, 0, 8), Child = icon };
            iconBox.Classes.Add("stat-ico");

            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(iconBox);
            content.Children.Add(CreateBoundText(valuePath, "stat-value"));
            content.Children.Add(CreateBoundText(labelPath, "stat-label"));

            var card = new Border { Padding = new Thickness(24), Child = content };
            card.Classes.Add("glass");
            Grid.SetColumn(card, column);
            return card;
        }

        /// <summary>
        /// The header row uses a star name column, two 90 px count columns, a 150 px range column
        /// and an Auto column in the shared size group "LibActions". Because the table is a
        /// shared-size scope, any column inside it declaring the same group gets the widest Auto
        /// width among them.
        /// </summary>
        private Control BuildLibraryTable()
        {
            var headerRow = new Grid { Margin = new Thickness(22, 16, 16, 10) };
            headerRow.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            headerRow.ColumnDefinitions.Add(new ColumnDefinition(90, GridUnitType.Pixel));
            headerRow.ColumnDefinitions.Add(new ColumnDefinition(90, GridUnitType.Pixel));
            headerRow.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "LibActions" });
            headerRow.Children.Add(CreateColumnHeader(0, "Loc.LibColumn", false));
            headerRow.Children.Add(CreateColumnHeader(1, "Loc.DirPhotos", true));
            headerRow.Children.Add(CreateColumnHeader(2, "Loc.DirVideos", true));
            headerRow.Children.Add(CreateColumnHeader(3, "Loc.DirRange", true));

            var noteIcon = CreateIcon("IcoAbout", 16);
            noteIcon.Foreground = Resource("BrandMagentaBrush") as IBrush;
            noteIcon.VerticalAlignment = VerticalAlignment.Top;
            var noteText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 18.2,
                TextWrapping = TextWrapping.Wrap
            };
            BindPath(noteText, TextBlock.TextProperty, "Loc.LibAutoNote");
            BindResource(noteText, TextBlock.ForegroundProperty, "TextMid");
            var noteRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
            noteRow.Children.Add(noteIcon);
            noteRow.Children.Add(noteText);
            var autoNote = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 14, 10, 14),
                Margin = new Thickness(8, 0, 8, 8),
                Child = noteRow
            };
            // The auto-organize note appears only while IsDefaultAuto is true.
            BindPath(autoNote, Visual.IsVisibleProperty, "IsDefaultAuto");
            BindResource(autoNote, Border.BackgroundProperty, "Surface");
            BindResource(autoNote, Border.BorderBrushProperty, "BorderHi");

            var loading = new TextBlock
            {
                Text = "…",
                Margin = new Thickness(22, 8, 22, 8),
                FontSize = 13
            };
            // The loading placeholder and the row list bind to IsLoading and its negation
            // "!IsLoading". Exactly one of the two is visible at any time.
            BindPath(loading, Visual.IsVisibleProperty, "IsLoading");
            BindResource(loading, TextBlock.ForegroundProperty, "TextDim");

            // The panel and row controls come from CreateRowsPanel and CreateLibraryRow. The data
            // template matches only LibraryRowViewModel items and ignores the item argument. Each
            // generated row receives its item as DataContext, so bindings inside a row resolve
            // against that row's view model.
            var rows = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(CreateRowsPanel),
                ItemTemplate = new FuncDataTemplate<LibraryRowViewModel>((_, _) => CreateLibraryRow())
            };
            BindPath(rows, ItemsControl.ItemsSourceProperty, "Rows");
            BindPath(rows, Visual.IsVisibleProperty, "!IsLoading");

            var content = new StackPanel { Spacing = 0 };
            content.Children.Add(headerRow);
            content.Children.Add(autoNote);
            content.Children.Add(loading);
            content.Children.Add(rows);

            var table = new Border { Padding = new Thickness(8), Child = content };
            table.Classes.Add("glass");
            // Marking the table as the shared-size scope confines the "LibActions" sizing to this
            // table.
            Grid.SetIsSharedSizeScope(table, true);
            return table;
        }

        /// <summary>
        /// Column headers are uppercased through the same "Upper" converter as the eyebrow. The
        /// photo, video and range columns are right-aligned; the library name column stays
        /// left-aligned.
        /// </summary>
        private TextBlock CreateColumnHeader(int column, string path, bool alignRight)
        {
            var header = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.Bold,
                LetterSpacing = 0.5
            };
            Grid.SetColumn(header, column);
            BindPath(header, TextBlock.TextProperty, path, Resource("Upper") as IValueConverter);
            BindResource(header, TextBlock.ForegroundProperty, "TextDim");
            if (alignRight)
            {
                header.TextAlignment = TextAlignment.Right;
            }
            return header;
        }

        /// <summary>
        /// The bar holds two round 44 px buttons on a pill-shaped border that is centred at the
        /// bottom of the body cell.
        /// </summary>
        private Control BuildActionBar()
        {
            var refreshButton = new Button
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(100),
                Content = CreateIcon("IcoRefresh", 18)
            };
            refreshButton.Classes.Add("icon-btn");
            BindPath(refreshButton, Button.CommandProperty, "RefreshAllCommand");
            // The refresh button is disabled while IsRefreshingAll is true, so it cannot start a
            // second refresh-all while one runs. Avalonia also combines this with the command's
            // own CanExecute.
            BindPath(refreshButton, InputElement.IsEnabledProperty, "!IsRefreshingAll");
            BindPath(refreshButton, ToolTip.TipProperty, "Loc.LibRefreshAll");

            var addIcon = CreateIcon("IcoPlus", 18);
            addIcon.Foreground = Brushes.White;
            var addButton = new Button
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(22),
                Content = addIcon
            };
            addButton.Classes.Add("fab");
            BindPath(addButton, Button.CommandProperty, "OpenAddLibraryCommand");
            BindPath(addButton, ToolTip.TipProperty, "Loc.LibAddTitle");

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.Children.Add(refreshButton);
            buttons.Children.Add(addButton);

            var bar = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(100),
                Padding = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 20),
                BoxShadow = BoxShadows.Parse("0 12 32 -12 #B3000000"),
                Child = buttons
            };
            BindResource(bar, Border.BackgroundProperty, "ModalBg");
            BindResource(bar, Border.BorderBrushProperty, "BorderHi");
            return bar;
        }

        /// <summary>
        /// The toast shows ToastText with a check icon whenever IsToastVisible is true.
        /// </summary>
        private Control BuildToast()
        {
            var toastIcon = CreateIcon("IcoCheckCircle", 18);
            BindResource(toastIcon, TemplatedControl.ForegroundProperty, "OkCol");

            var toastText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindPath(toastText, TextBlock.TextProperty, "ToastText");
            BindResource(toastText, TextBlock.ForegroundProperty, "TextCol");

            var toastRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            toastRow.Children.Add(toastIcon);
            toastRow.Children.Add(toastText);

            var toast = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 84),
                Child = toastRow
            };
            toast.Classes.Add("toast-pill");
            BindPath(toast, Visual.IsVisibleProperty, "IsToastVisible");
            return toast;
        }

        /// <summary>
        /// The dialog is a full-cell overlay grid with a centred 540 px panel. Because the grid has
        /// a background it takes all pointer input while visible, so the page underneath cannot be
        /// clicked until IsAddLibraryVisible turns false.
        /// </summary>
        private Control BuildAddLibraryDialog()
        {
            var content = new StackPanel { Spacing = 16 };

            var sectionIcon = CreateIcon("IcoFolder", 18);
            sectionIcon.Foreground = Resource("BrandMagentaBrush") as IBrush;
            var sectionIconBox = new Border { Child = sectionIcon };
            sectionIconBox.Classes.Add("sec-ico");
            var sectionTitle = CreateBoundText("Loc.LibAddTitle", "section-title");
            sectionTitle.VerticalAlignment = VerticalAlignment.Center;
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            titleRow.Children.Add(sectionIconBox);
            titleRow.Children.Add(sectionTitle);
            content.Children.Add(titleRow);

            var directoryRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
            var directoryBox = new TextBox();
            Grid.SetColumn(directoryBox, 0);
            directoryBox.Classes.Add("mono");
            // TextBox.Text binds two-way by default, so typing writes straight back to
            // NewDirectoryText.
            BindPath(directoryBox, TextBox.TextProperty, "NewDirectoryText");
            BindPath(directoryBox, TextBox.WatermarkProperty, "Loc.LibNewDirectoryPlaceholder");
            // Enter submits and Escape cancels while focus is in the directory box. The owner is
            // passed as anchor because key bindings are not in the visual tree and have no
            // DataContext of their own.
            directoryBox.KeyBindings.Add(CreateKeyBinding(directoryBox, "Enter", "SubmitNewDirectoryCommand"));
            directoryBox.KeyBindings.Add(CreateKeyBinding(directoryBox, "Escape", "CancelAddLibraryCommand"));
            directoryRow.Children.Add(directoryBox);

            var browseText = CreateBoundText("Loc.Browse");
            browseText.VerticalAlignment = VerticalAlignment.Center;
            var browseContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            browseContent.Children.Add(CreateIcon("IcoFolder", 16));
            browseContent.Children.Add(browseText);
            var browseButton = new Button { Content = browseContent };
            Grid.SetColumn(browseButton, 2);
            browseButton.Classes.Add("ghost");
            browseButton.Classes.Add("btn-sm");
            // Browse only invokes a command; whatever it picks reaches the box through the
            // NewDirectoryText binding.
            BindPath(browseButton, Button.CommandProperty, "BrowseNewDirectoryCommand");
            directoryRow.Children.Add(browseButton);
            content.Children.Add(directoryRow);

            var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,12,*") };
            var nameLabel = CreateFieldLabel("Loc.LibNameLabel");
            Grid.SetColumn(nameLabel, 0);
            nameRow.Children.Add(nameLabel);
            var nameBox = new TextBox();
            Grid.SetColumn(nameBox, 2);
            BindPath(nameBox, TextBox.TextProperty, "NewLibraryName");
            BindPath(nameBox, TextBox.WatermarkProperty, "Loc.LibNamePlaceholder");
            nameRow.Children.Add(nameBox);
            content.Children.Add(nameRow);

            var layoutRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            layoutRow.Children.Add(CreateFieldLabel("Loc.LibLayoutLabel"));
            // The two layout options share a group name, so checking one unchecks the other. Each
            // IsChecked binds two-way to its own flag, so both flags are updated on every switch.
            layoutRow.Children.Add(CreateLayoutOption("NewLibraryByDate", "Loc.LibLayoutByDateTip", "Loc.LibLayoutByDate"));
            layoutRow.Children.Add(CreateLayoutOption("NewLibraryPool", "Loc.LibLayoutPoolTip", "Loc.LibLayoutPool"));
            content.Children.Add(layoutRow);

            var cancelButton = new Button();
            cancelButton.Classes.Add("ghost");
            BindPath(cancelButton, ContentControl.ContentProperty, "Loc.DelCancel");
            BindPath(cancelButton, Button.CommandProperty, "CancelAddLibraryCommand");

            var submitIcon = CreateIcon("IcoPlus", 16);
            submitIcon.Foreground = Brushes.White;
            var submitText = CreateBoundText("Loc.LibAdd");
            submitText.VerticalAlignment = VerticalAlignment.Center;
            var submitContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            submitContent.Children.Add(submitIcon);
            submitContent.Children.Add(submitText);
            var submitButton = new Button { Content = submitContent };
            submitButton.Classes.Add("primary");
            BindPath(submitButton, Button.CommandProperty, "SubmitNewDirectoryCommand");
            // The text length is converted to a boolean: 0 disables the button, and any other
            // length, even whitespace only, enables it. This gates only the button; the Enter key
            // binding invokes the same command without this check.
            BindPath(submitButton, InputElement.IsEnabledProperty, "NewDirectoryText.Length");

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10
            };
            buttonRow.Children.Add(cancelButton);
            buttonRow.Children.Add(submitButton);
            content.Children.Add(buttonRow);

            var dialog = new Border
            {
                Padding = new Thickness(26),
                Width = 540,
                MaxWidth = 540,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = content
            };
            dialog.Classes.Add("glass");
            // ModalBg is bound after the "glass" class is added, so this local binding takes
            // precedence over any background the class style sets.
            BindResource(dialog, Border.BackgroundProperty, "ModalBg");

            var overlay = new Grid { Background = new ImmutableSolidColorBrush(0xB3050410) };
            BindPath(overlay, Visual.IsVisibleProperty, "IsAddLibraryVisible");
            overlay.Children.Add(dialog);
            return overlay;
        }

        /// <summary>
        /// A field label is dim, 13 px text bound to a localized path and vertically centred next
        /// to its input.
        /// </summary>
        private TextBlock CreateFieldLabel(string path)
        {
            var label = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindPath(label, TextBlock.TextProperty, path);
            BindResource(label, TextBlock.ForegroundProperty, "TextDim");
            return label;
        }

        /// <summary>
        /// A layout option is a radio button whose label, tooltip and checked state all come from
        /// DataContext paths. The shared "newLibLayout" group makes the options mutually exclusive.
        /// </summary>
        private RadioButton CreateLayoutOption(string checkedPath, string tipPath, string textPath)
        {
            var text = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            BindPath(text, TextBlock.TextProperty, textPath);
            BindResource(text, TextBlock.ForegroundProperty, "TextCol");

            var option = new RadioButton { GroupName = "newLibLayout", Content = text };
            option.Classes.Add("opt-sm");
            BindPath(option, ToggleButton.IsCheckedProperty, checkedPath);
            BindPath(option, ToolTip.TipProperty, tipPath);
            return option;
        }

        /// <summary>
        /// KeyGesture.Parse turns names such as "Enter" or "Escape" into a gesture. The command
        /// path is resolved against the owner's DataContext rather than the key binding's: the
        /// owner is the binding's source (Avalonia 11.3 ignores an anchor here).
        /// </summary>
        private static KeyBinding CreateKeyBinding(Control owner, string gesture, string commandPath)
        {
            var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
            keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = owner });
            return keyBinding;
        }

        /// <summary>
        /// The icon's theme and geometry are looked up once. A missing key leaves the theme or Data
        /// null, so the icon renders empty instead of failing.
        /// </summary>
        private PathIcon CreateIcon(string dataKey, double size)
        {
            return new PathIcon
            {
                Theme = Resource("StrokeIcon") as ControlTheme,
                Width = size,
                Height = size,
                Data = Resource(dataKey) as Geometry
            };
        }

        /// <summary>
        /// The text is bound to a DataContext path, with an optional style class for look-and-feel.
        /// </summary>
        private static TextBlock CreateBoundText(string path, string? styleClass = null)
        {
            var text = new TextBlock();
            if (styleClass != null)
            {
                text.Classes.Add(styleClass);
            }
            BindPath(text, TextBlock.TextProperty, path);
            return text;
        }

        /// <summary>
        /// This performs a one-time lookup. It tries this control's resource scope first, then the
        /// application's, and returns null when neither holds the key. Values read here do not
        /// follow later resource changes, unlike BindResource.
        /// </summary>
        private object? Resource(string key)
        {
            if (this.TryFindResource(key, out var value))
            {
                return value;
            }
            return Application.Current?.FindResource(key);
        }

        /// <summary>
        /// With no explicit source, the path resolves against the target's DataContext, or the
        /// anchor's when one is given.
        /// </summary>
        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null, object? anchor = null)
        {
            target.Bind(property, new Binding(path) { Converter = converter }, anchor);
        }

        /// <summary>
        /// Binding to the resource observable re-evaluates the property whenever the resource
        /// changes or becomes reachable once the control joins the tree, so these brushes keep
        /// following the theme.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
