/*
 * Builds the whole About page in code rather than markup and binds every changing value to the
 * inherited DataContext by property path. InitializeComponent stacks a hero card, a licence card
 * and two info cards in a width-capped column, then lays an update-result overlay over the same
 * grid cell. Small factory helpers return a fresh control on every call, because an Avalonia
 * control can have only one visual parent. Brushes, geometries and themes come either from
 * StaticResource, read once at build time, or from DynamicResourceExtension bindings, which keep
 * following resource changes such as a theme switch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views
{
    public partial class AboutView : UserControl
    {
        /// <summary>
        /// The constructor only builds the visual tree; the DataContext is expected to be set from
        /// outside, and until it is, every binding below simply shows nothing.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();
        }

        /// <summary>Each time the page is shown, the offers are asked for again.</summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (DataContext is AboutViewModel vm)
                _ = vm.LoadOffersAsync();
        }

        /// <summary>
        /// The page column and the overlay share the grid's single cell. The overlay is added last,
        /// so it draws above the page. The "page" class lets styles target this view.
        /// </summary>
        private void InitializeComponent()
        {
            Classes.Add("page");
            Content = new Grid
            {
                Children =
                {
                    new StackPanel
                    {
                        MaxWidth = 1080,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Margin = new Thickness(48, 46, 48, 70),
                        Spacing = 0,
                        Children =
                        {
                            BuildHeroCard(),
                            BuildLicenseCard(),
                            BuildInfoCards()
                        }
                    },
                    BuildUpdateMessageOverlay()
                }
            };
        }

        /// <summary>
        /// The top card shows the icon tile, the bound app title, a version pill beside the plan
        /// badge, the trial countdown and a description.
        /// </summary>
        private Border BuildHeroCard()
        {
            return new Border
            {
                Classes = { "glass" },
                Padding = new Thickness(40),
                Margin = new Thickness(0, 0, 0, 22),
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 0,
                    Children =
                    {
                        new Border
                        {
                            // Brand-gradient icon tile. Its brush is read once through
                            // StaticResource, so unlike the DynamicResource-bound text colours it
                            // will not change if the resource is swapped later.
                            Width = 76,
                            Height = 76,
                            CornerRadius = new CornerRadius(22),
                            Background = StaticResource("BrandGrad") as IBrush,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            BoxShadow = BoxShadows.Parse("0 16 40 -14 #B3E0218A"),
                            Margin = new Thickness(0, 0, 0, 22),
                            Child = Icon("IcoCamera", 38, Brushes.White)
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Loc.AboutApp"),
                            FontSize = 30,
                            FontWeight = FontWeight.ExtraBold,
                            LetterSpacing = -0.75,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextCol"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextAlignment = TextAlignment.Center
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Margin = new Thickness(0, 12, 0, 0),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children =
                            {
                                new Border
                                {
                                    // A corner radius far larger than the pill's height rounds
                                    // both ends fully. StringFormat prefixes the bound value, so
                                    // an AppVersion of 2.1.0 displays as v2.1.0.
                                    CornerRadius = new CornerRadius(100),
                                    Padding = new Thickness(14, 5),
                                    [!Border.BackgroundProperty] = new DynamicResourceExtension("BrandGradSoft"),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("AppVersion") { StringFormat = "v{0}" },
                                        FontSize = 13,
                                        FontWeight = FontWeight.Bold,
                                        Foreground = StaticResource("BrandMagentaBrush") as IBrush
                                    }
                                },
                                TierBadge()
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("TrialDaysText"),
                            [!Visual.IsVisibleProperty] = new Binding("IsInTrial"),
                            FontSize = 12.5,
                            FontWeight = FontWeight.SemiBold,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarnCol"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0, 8, 0, 0)
                        },
                        new TextBlock
                        {
                            Classes = { "page-sub" },
                            [!TextBlock.TextProperty] = new Binding("Loc.AboutDesc"),
                            Margin = new Thickness(0, 18, 0, 0)
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the licence card: a two-column grid with the plan and key entry on the left and
        /// purchase links on the right, followed by an offers list shown only when HasOffers is
        /// true.
        /// </summary>
        private Border BuildLicenseCard()
        {
            // The key box writes back through a TwoWay binding to LicenseKeyInput. MaxLength stops
            // input, pasted text included, at 40 characters. The leading "!" in the IsEnabled path
            // negates the bound flag, so the box is read-only while an activation is running.
            var licenseKeyBox = new TextBox
            {
                Classes = { "mono" },
                [!TextBox.TextProperty] = new Binding("LicenseKeyInput") { Mode = BindingMode.TwoWay },
                Watermark = "PIX-XXXXX-XXXXX-XXXXX-XXXXX",
                MaxLength = 40,
                [!InputElement.IsEnabledProperty] = new Binding("!IsActivatingLicense")
            };
            // The grid declared further down uses "*,10,Auto" columns. Column 1 is only a 10-pixel
            // gap, so the box takes column 0 and the button column 2.
            Grid.SetColumn(licenseKeyBox, 0);
            // Pressing Enter inside the key box runs the same command as the Activate button, so a
            // key can be submitted without reaching for the mouse.
            var activateOnEnter = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            // A KeyBinding is not part of the visual tree and has no DataContext of its own, so
            // the command path is read from the text box's DataContext.
            activateOnEnter.Bind(KeyBinding.CommandProperty, new Binding("DataContext.ActivateLicenseCommand") { Source = licenseKeyBox });
            licenseKeyBox.KeyBindings.Add(activateOnEnter);

            // The button's enabled state is bound to CanActivateLicense rather than to the
            // activating flag. Its label is bound to a plain ActivateLicenseLabel property rather
            // than a Loc entry.
            var activateButton = new Button
            {
                Classes = { "primary" },
                [!Button.CommandProperty] = new Binding("ActivateLicenseCommand"),
                [!InputElement.IsEnabledProperty] = new Binding("CanActivateLicense"),
                Content = ButtonLabel("ActivateLicenseLabel")
            };
            Grid.SetColumn(activateButton, 2);

            // This is a second, separate badge instance; the hero card already owns the one built
            // for it.
            var planBadge = TierBadge();
            // The badge is vertically centred so it lines up with the trial text that sits beside
            // it in the horizontal row.
            planBadge.VerticalAlignment = VerticalAlignment.Center;

            // Success and error messages both show LicenseMessage, but in different colours. Which
            // one appears depends only on IsLicenseSuccess and IsLicenseError. If both flags are
            // false, no message is visible; if both are true, both copies appear.
            var planColumn = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    FieldLabel("Loc.LicCurrentPlan"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Margin = new Thickness(0, 0, 0, 6),
                        Children =
                        {
                            planBadge,
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("TrialDaysText"),
                                [!Visual.IsVisibleProperty] = new Binding("IsInTrial"),
                                FontSize = 13,
                                FontWeight = FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarnCol"),
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Loc.LicTrialNote"),
                        [!Visual.IsVisibleProperty] = new Binding("IsInTrial"),
                        FontSize = 12.5,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextDim"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0)
                    },
                    new TextBlock
                    {
                        Classes = { "field-label" },
                        [!TextBlock.TextProperty] = new Binding("Loc.LicKeyLabel"),
                        Margin = new Thickness(0, 18, 0, 0)
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,10,Auto"),
                        Children = { licenseKeyBox, activateButton }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("LicenseKeyHint"),
                        FontSize = 12.5,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextDim"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 8, 0, 0)
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("LicenseMessage"),
                        [!Visual.IsVisibleProperty] = new Binding("IsLicenseSuccess"),
                        FontSize = 13.5,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("OkCol"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 10, 0, 0)
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("LicenseMessage"),
                        [!Visual.IsVisibleProperty] = new Binding("IsLicenseError"),
                        FontSize = 13.5,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("DangerCol"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 10, 0, 0)
                    }
                }
            };
            // Column 0 of the "*,28,*" grid; column 1 is a 28-pixel gutter.
            Grid.SetColumn(planColumn, 0);

            // The two buy buttons hide themselves through their CanBuy flags. The compare button
            // passes a null visibility path, so it is always shown, and a null icon brush, so its
            // icon keeps the theme colour.
            var purchaseColumn = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    FieldLabel("PurchaseTitle"),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Loc.LicBuyDesc"),
                        FontSize = 13.5,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMid"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 14)
                    },
                    new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            LinkButton("primary", "BuyProCommand", "CanBuyPro", "Loc.LicBuyPro", Brushes.White),
                            LinkButton("primary", "BuyExpertCommand", "CanBuyExpert", "BuyExpertLabel", Brushes.White),
                            LinkButton("ghost", "ComparePlansCommand", null, "Loc.LicComparePlans", null)
                        }
                    }
                }
            };
            // Column 2 places the purchase links to the right of the 28-pixel gutter.
            Grid.SetColumn(purchaseColumn, 2);

            // Offers are rendered through a typed FuncDataTemplate, which is used only for items
            // of that view-model type. The lambda ignores both arguments; BuildOfferCard is called
            // for each realised item, and the control it returns gets that item as its DataContext
            // from the container, so its bindings read the individual offer.
            var offersPanel = new StackPanel
            {
                [!Visual.IsVisibleProperty] = new Binding("HasOffers"),
                Spacing = 0,
                Children =
                {
                    Separator(new Thickness(0, 24, 0, 20)),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 9,
                        Margin = new Thickness(0, 0, 0, 14),
                        Children =
                        {
                            Icon("IcoGift", 17, StaticResource("BrandMagentaBrush") as IBrush),
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Loc.OffTitle"),
                                FontSize = 15,
                                FontWeight = FontWeight.Bold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextCol"),
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Offers"),
                        ItemTemplate = new FuncDataTemplate<OfferItemViewModel>((offer, scope) => BuildOfferCard())
                    }
                }
            };

            // The section description is indented by 44 pixels so it lines up under the header
            // text rather than under the header icon.
            return new Border
            {
                Classes = { "glass" },
                Padding = new Thickness(28),
                Margin = new Thickness(0, 0, 0, 22),
                Child = new StackPanel
                {
                    Spacing = 0,
                    Children =
                    {
                        SectionHeader("IcoShield", "Loc.LicTitle", new Thickness(0, 0, 0, 4)),
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Loc.LicDesc"),
                            FontSize = 14,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMid"),
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(44, 0, 0, 20)
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,28,*"),
                            Children = { planColumn, purchaseColumn }
                        },
                        offersPanel
                    }
                }
            };
        }

        /// <summary>
        /// Builds two side-by-side cards in a "*,20,*" grid: publisher and support contact in
        /// column 0, and update actions in column 2.
        /// </summary>
        private Grid BuildInfoCards()
        {
            // The icon is created without a fixed brush so the next line can bind its colour
            // dynamically, letting it follow OkCol just as the contact text beside it does.
            var mailIcon = Icon("IcoMail", 16);
            mailIcon[!PathIcon.ForegroundProperty] = new DynamicResourceExtension("OkCol");

            // The publisher name is a literal string, not a binding, so it is the same in every
            // language. The contact button is stripped of background, border and padding and shows
            // a hand cursor, so it reads as a link while still running ContactSupportCommand.
            var companyCard = new Border
            {
                Classes = { "glass" },
                Padding = new Thickness(28),
                Child = new StackPanel
                {
                    Spacing = 0,
                    Children =
                    {
                        SectionHeader("IcoBuilding", "Loc.AboutCompany", new Thickness(0, 0, 0, 16)),
                        FieldLabel("Loc.AboutPublisher"),
                        new TextBlock
                        {
                            Text = "Selletix",
                            FontSize = 18,
                            FontWeight = FontWeight.ExtraBold,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextCol"),
                            Margin = new Thickness(0, 0, 0, 16)
                        },
                        new Button
                        {
                            Background = Brushes.Transparent,
                            BorderThickness = new Thickness(0),
                            Padding = new Thickness(0),
                            Cursor = new Cursor(StandardCursorType.Hand),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            [!Button.CommandProperty] = new Binding("ContactSupportCommand"),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 7,
                                Children =
                                {
                                    mailIcon,
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("Loc.AboutContact"),
                                        FontSize = 14,
                                        FontWeight = FontWeight.SemiBold,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("OkCol"),
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            }
                        },
                        Separator(new Thickness(0, 24, 0, 24)),
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Loc.AboutCopyright"),
                            FontSize = 12.5,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextDim"),
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };
            Grid.SetColumn(companyCard, 0);

            // Both update buttons share the negated IsCheckingForUpdates flag, so neither can be
            // pressed while a check is in progress. Their visible state does not depend on whether
            // either command can currently execute.
            var checkButton = new Button
            {
                Classes = { "ghost" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!Button.CommandProperty] = new Binding("CheckForUpdatesCommand"),
                [!InputElement.IsEnabledProperty] = new Binding("!IsCheckingForUpdates"),
                Content = ButtonContent(Icon("IcoSearch", 18), ButtonLabel("Loc.AboutCheck"))
            };
            // Column 0 of the inner "*,12,*" grid; column 1 is a 12-pixel gap.
            Grid.SetColumn(checkButton, 0);

            // The icon comes before the label here, while LinkButton puts the label first, because
            // ButtonContent lays out its parts in the order they are passed.
            var updateButton = new Button
            {
                Classes = { "primary" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!Button.CommandProperty] = new Binding("UpdateNowCommand"),
                [!InputElement.IsEnabledProperty] = new Binding("!IsCheckingForUpdates"),
                Content = ButtonContent(Icon("IcoDownload", 18, Brushes.White), ButtonLabel("Loc.AboutUpdate"))
            };
            Grid.SetColumn(updateButton, 2);

            var updatesCard = new Border
            {
                Classes = { "glass" },
                Padding = new Thickness(28),
                Child = new StackPanel
                {
                    Spacing = 0,
                    Children =
                    {
                        SectionHeader("IcoRefresh", "Loc.AboutUpdates", new Thickness(0, 0, 0, 4)),
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Loc.AboutUpdatesD"),
                            FontSize = 14,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMid"),
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(44, 0, 0, 20)
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                            Children = { checkButton, updateButton }
                        }
                    }
                }
            };
            // The updates card goes to column 2 of the outer grid, past the 20-pixel gutter.
            Grid.SetColumn(updatesCard, 2);

            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,20,*"),
                Margin = new Thickness(0, 0, 0, 22),
                Children = { companyCard, updatesCard }
            };
        }

        /// <summary>
        /// A modal-style message box whose visibility follows IsUpdateMessageVisible alone. The
        /// view never hides it itself, so closing it depends on CloseUpdateMessageCommand clearing
        /// that flag.
        /// </summary>
        private Grid BuildUpdateMessageOverlay()
        {
            // The grid fills the whole page cell with a semi-transparent dark brush. Because it
            // has a background, it receives pointer input, so clicks cannot reach the page beneath
            // it while it is shown.
            return new Grid
            {
                [!Visual.IsVisibleProperty] = new Binding("IsUpdateMessageVisible"),
                Background = new ImmutableSolidColorBrush(0xAA000000),
                Children =
                {
                    new Border
                    {
                        // The dialog card has a fixed width of 420 and is centred on both axes.
                        // Its title and body text are bound, so the view model chooses their
                        // content for each result.
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("ModalBg"),
                        CornerRadius = new CornerRadius(20),
                        Width = 420,
                        Padding = new Thickness(30, 26),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        BoxShadow = BoxShadows.Parse("0 12 48 0 #33000000"),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderCol"),
                        BorderThickness = new Thickness(1),
                        Child = new StackPanel
                        {
                            Spacing = 16,
                            Children =
                            {
                                new Border
                                {
                                    // The dialog's icon tile reuses the hero tile's gradient at a
                                    // smaller size and is aligned left rather than centred.
                                    Width = 52,
                                    Height = 52,
                                    CornerRadius = new CornerRadius(14),
                                    Background = StaticResource("BrandGrad") as IBrush,
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    Child = Icon("IcoRefresh", 24, Brushes.White)
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("UpdateMessageTitle"),
                                    FontSize = 18,
                                    FontWeight = FontWeight.Bold,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextCol")
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("UpdateMessageText"),
                                    TextWrapping = TextWrapping.Wrap,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMid")
                                },
                                new Button
                                {
                                    Classes = { "primary" },
                                    Content = "OK",
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                    [!Button.CommandProperty] = new Binding("CloseUpdateMessageCommand")
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Returns a new plan pill each time it is called, showing a star and the bound TierName.
        /// The hero card and the licence card each call it, because one control instance cannot sit
        /// in both places.
        /// </summary>
        private Border TierBadge()
        {
            return new Border
            {
                CornerRadius = new CornerRadius(100),
                Padding = new Thickness(14, 5),
                Background = StaticResource("BrandGrad") as IBrush,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Icon("IcoStar", 13, Brushes.White),
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("TierName"),
                            FontSize = 13,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brushes.White,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds an icon-plus-title row. The caller sets the margin, because some sections follow
        /// the header with a description and need only a small gap, while others do not.
        /// </summary>
        private StackPanel SectionHeader(string iconKey, string titlePath, Thickness margin)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = margin,
                Children =
                {
                    new Border
                    {
                        // The "sec-ico" style class supplies the icon's frame; only the glyph and
                        // its brand colour are set here.
                        Classes = { "sec-ico" },
                        Child = Icon(iconKey, 18, StaticResource("BrandMagentaBrush") as IBrush)
                    },
                    new TextBlock
                    {
                        Classes = { "section-title" },
                        [!TextBlock.TextProperty] = new Binding(titlePath)
                    }
                }
            };
        }

        /// <summary>
        /// Creates a full-width command button whose label comes first and an external-link icon
        /// second. A null visiblePath leaves IsVisible at its default, so the button always shows;
        /// a non-null path makes it appear or disappear with that flag.
        /// </summary>
        private Button LinkButton(string styleClass, string commandPath, string? visiblePath, string labelPath, IBrush? iconForeground)
        {
            var button = new Button
            {
                Classes = { styleClass },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!Button.CommandProperty] = new Binding(commandPath)
            };
            if (visiblePath != null)
            {
                button[!Visual.IsVisibleProperty] = new Binding(visiblePath);
            }
            // Content is assigned only after the optional visibility binding, but the order does
            // not matter to the result; both are set before the button is returned.
            button.Content = ButtonContent(ButtonLabel(labelPath), Icon("IcoOpenExternal", 16, iconForeground));
            return button;
        }

        /// <summary>
        /// Lays out the given controls in a horizontal row with 9-pixel spacing, keeping the order
        /// they were passed in. Every part must be a control that has no parent yet.
        /// </summary>
        private static StackPanel ButtonContent(params Control[] parts)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9
            };
            panel.Children.AddRange(parts);
            return panel;
        }

        /// <summary>
        /// Returns an unstyled, vertically centred TextBlock whose text follows the given binding
        /// path. It is used inside buttons so the label lines up with the icons next to it.
        /// </summary>
        private static TextBlock ButtonLabel(string path)
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(path),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The "field-label" class carries all of its styling; only the text binding varies between
        /// uses.
        /// </summary>
        private static TextBlock FieldLabel(string path)
        {
            return new TextBlock
            {
                Classes = { "field-label" },
                [!TextBlock.TextProperty] = new Binding(path)
            };
        }

        /// <summary>
        /// Draws a one-pixel line coloured by the BorderCol resource, which follows theme changes.
        /// The caller's margin sets the space above and below it.
        /// </summary>
        private static Border Separator(Thickness margin)
        {
            return new Border
            {
                Height = 1,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("BorderCol"),
                Margin = margin
            };
        }

        /// <summary>
        /// Makes a square PathIcon of the given size, using the StrokeIcon control theme and the
        /// geometry stored under dataKey. If either resource is missing, the as-casts yield null
        /// and the icon is left without that theme or shape.
        /// </summary>
        private PathIcon Icon(string dataKey, double size, IBrush? foreground = null)
        {
            var icon = new PathIcon
            {
                Theme = StaticResource("StrokeIcon") as ControlTheme,
                Width = size,
                Height = size,
                Data = StaticResource(dataKey) as Geometry
            };
            // A null foreground leaves the property unset, so the theme's colour applies, or a
            // binding the caller adds afterwards, as the mail icon does.
            if (foreground != null)
            {
                icon.Foreground = foreground;
            }
            return icon;
        }

        /// <summary>
        /// Looks up a resource once and returns its current value, or null if it is not found
        /// anywhere.
        /// </summary>
        private object? StaticResource(string key)
        {
            // The lookup first walks this control and its ancestors. During construction the view
            // is not yet attached to a tree, so that walk can miss application-level resources,
            // and the fallback to Application.Current covers that case.
            return this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
        }
    }
}
