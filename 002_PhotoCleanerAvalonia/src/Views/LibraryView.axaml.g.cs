#pragma warning disable 1591

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.Views {

    public partial class LibraryView : UserControl {
        private partial class XamlClosure_14 {
            public static object Build_1(IServiceProvider provider) {
                return new VirtualizingStackPanel();
            }

            public static object Build_2(IServiceProvider provider) {
                var root = new StackPanel();

                var headerGrid = new Grid
                {
                    Height = 150
                };
                root.Children.Add(headerGrid);

                var headerStack = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 0
                };
                headerGrid.Children.Add(headerStack);

                var eyebrow = new Border
                {
                    Margin = new Thickness(0, 0, 0, 14)
                };
                eyebrow.Classes.Add("eyebrow");
                headerStack.Children.Add(eyebrow);

                var eyebrowStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                eyebrow.Child = eyebrowStack;

                var icon = new PathIcon
                {
                    Width = 14,
                    Height = 14
                };
                eyebrowStack.Children.Add(icon);
                icon.Theme = LookupResource(provider, "StrokeIcon") as ControlTheme;
                icon.Data = LookupResource(provider, "IcoLibrary") as Geometry;
                icon.Foreground = LookupResource(provider, "BrandMagentaBrush") as IBrush;

                var eyebrowText = new TextBlock();
                eyebrowText.Classes.Add("eyebrow-text");
                eyebrowStack.Children.Add(eyebrowText);
                eyebrowText.Bind(TextBlock.TextProperty, new Binding("Loc.LibEyebrow")
                {
                    Converter = LookupResource(provider, "Upper") as IValueConverter
                });

                var titleStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 9
                };
                headerStack.Children.Add(titleStack);

                var titleFirst = new TextBlock();
                titleFirst.Classes.Add("page-title");
                titleStack.Children.Add(titleFirst);
                titleFirst.Bind(TextBlock.TextProperty, new Binding("Loc.LibTitle1"));

                var titleSecond = new TextBlock();
                titleSecond.Classes.Add("page-title");
                titleStack.Children.Add(titleSecond);
                titleSecond.Bind(TextBlock.TextProperty, new Binding("Loc.LibTitle2"));
                titleSecond.Foreground = LookupResource(provider, "BrandGrad") as IBrush;

                var subtitle = new TextBlock
                {
                    Margin = new Thickness(0, 12, 0, 0)
                };
                subtitle.Classes.Add("page-sub");
                headerStack.Children.Add(subtitle);
                subtitle.Bind(TextBlock.TextProperty, new Binding("Loc.LibSub"));

                var filterSpacer = new Border();
                root.Children.Add(filterSpacer);
                filterSpacer.Bind(Layoutable.HeightProperty, new Binding("FilterSpacerHeight"));

                return root;
            }

            public static object Build_3(IServiceProvider provider) {
                var root = new Grid
                {
                    ColumnDefinitions = ColumnDefinitions.Parse("1*, Auto"),
                    Margin = new Thickness(0, 12, 0, 10),
                    MinHeight = 28
                };

                var labelStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                Grid.SetColumn(labelStack, 0);
                root.Children.Add(labelStack);

                var label = new TextBlock
                {
                    FontSize = 17,
                    FontWeight = FontWeight.ExtraBold,
                    LetterSpacing = -0.17
                };
                labelStack.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextCol"));

                var count = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold
                };
                count.Classes.Add("mono");
                labelStack.Children.Add(count);
                count.Bind(TextBlock.TextProperty, new Binding("CountText"));
                count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextDim"));

                var selectButton = new Button();
                Grid.SetColumn(selectButton, 1);
                selectButton.Classes.Add("ghost");
                selectButton.Classes.Add("btn-sm");
                root.Children.Add(selectButton);
                selectButton.Bind(ContentControl.ContentProperty, new Binding
                {
                    Source = LocalizationManager.Instance,
                    Path = "RecGroupSelect"
                });
                selectButton.Bind(Button.CommandProperty, new Binding("ToggleGroupCommand"));

                return root;
            }

            private static object LookupResource(IServiceProvider provider, string key) {
                var rootProvider = provider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
                if (rootProvider?.RootObject is IResourceHost host && host.TryFindResource(key, out var value))
                {
                    return value;
                }
                if (Application.Current is { } application && application.TryFindResource(key, out var applicationValue))
                {
                    return applicationValue;
                }
                return null;
            }
        }
    }
}
