/*
 * Library option rows of the phone-receive screen's library picker. Each row is built in code as a
 * Button, with every visible part bound to properties of the row's own data context.
 * IsDefault chooses the icon and the default badge, IsPool shows the pool badge, and IsSelected
 * shows the tick. Brushes, geometries and icon themes come from static resources looked up in
 * the application resources, and the text colours follow live resource lookups.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PhotoCleaner.Avalonia.Services;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace PhotoCleaner.Avalonia.Views;

public partial class MobileReceiveView : UserControl
{
    private partial class XamlClosure_17
    {
        // Library option row: status icon, name with badges, path and a selection tick.
        public static object Build_2(IServiceProvider provider)
        {
            // Looks up an application resource by key. The `as` cast yields null when the resource
            // has another type, so the caller gets no exception.
            T? Res<T>(string key) where T : class =>
                Application.Current?.FindResource(key) as T;

            var option = new Button();
            option.Classes.Add("lib-option");
            // The command resolves against the row's data context, so clicking anywhere on the row
            // runs that row's SelectCommand.
            option.Bind(Button.CommandProperty, new Binding("SelectCommand"));

            // Column 0 holds the 32-pixel icon, column 1 is a 10-pixel gap, column 2 takes the
            // remaining width for the text, and column 3 holds the tick.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("32,10,*,10") };
            option.Content = grid;

            // Status icon: star for the default library, folder otherwise.
            var iconHolder = new Panel { Width = 32, Height = 32 };
            Grid.SetColumn(iconHolder, 0);
            grid.Children.Add(iconHolder);

            var defaultIcon = new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = Res<IBrush>("BrandGrad"),
            };
            // Both icon borders share one 32-pixel panel. Binding this one to IsDefault and the
            // folder icon to its negation keeps exactly one of them visible.
            defaultIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
            defaultIcon.Child = new ShapePath
            {
                Data = Res<Geometry>("IcoStar"),
                Fill = new ImmutableSolidColorBrush(Colors.White),
                Stretch = Stretch.Uniform,
                Width = 15,
                Height = 15,
            };
            iconHolder.Children.Add(defaultIcon);

            var folderIcon = new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = Res<IBrush>("BrandGradSoft"),
            };
            // The leading "!" negates IsDefault, so this icon shows for every library that is not
            // the default.
            folderIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsDefault"));
            folderIcon.Child = new PathIcon
            {
                Theme = Res<ControlTheme>("StrokeIcon"),
                Width = 16,
                Height = 16,
                Data = Res<Geometry>("IcoFolder"),
                Foreground = Res<IBrush>("BrandMagentaBrush"),
            };
            iconHolder.Children.Add(folderIcon);

            // Name, badges and path.
            var textStack = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 0,
            };
            // MinWidth 0 lets the text stack shrink with the star column, so a long path is cut
            // off with an ellipsis instead of widening the row.
            Grid.SetColumn(textStack, 2);
            grid.Children.Add(textStack);

            var nameRow = new WrapPanel();
            textStack.Children.Add(nameRow);

            var name = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 0, 8, 0),
            };
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            // The resource observable re-applies the colour when the TextCol resource changes,
            // unlike the one-time Res lookups.
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextCol"));
            nameRow.Children.Add(name);

            var defaultBadge = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            defaultBadge.Classes.Add("lib-badge");
            // The default and pool badges bind independently, so a row that is both default and
            // pool shows both badges.
            defaultBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
            var defaultBadgeText = new TextBlock();
            defaultBadgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            defaultBadge.Child = defaultBadgeText;
            nameRow.Children.Add(defaultBadge);

            var poolBadge = new Border { VerticalAlignment = VerticalAlignment.Center };
            poolBadge.Classes.Add("lib-badge");
            poolBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPool"));
            var poolBadgeText = new TextBlock();
            poolBadgeText.Bind(TextBlock.TextProperty,
                new Binding("LibLayoutPoolBadge") { Source = LocalizationManager.Instance });
            poolBadge.Child = poolBadgeText;
            nameRow.Children.Add(poolBadge);

            var path = new TextBlock
            {
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            path.Classes.Add("mono");
            path.Bind(TextBlock.TextProperty, new Binding("Path"));
            path.Bind(TextBlock.ForegroundProperty, path.GetResourceObservable("TextDim"));
            textStack.Children.Add(path);

            // Selection tick.
            var tick = new PathIcon
            {
                Width = 16,
                Height = 16,
                Theme = Res<ControlTheme>("StrokeIcon"),
                Data = Res<Geometry>("IcoTick"),
                Foreground = Res<IBrush>("BrandMagentaBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(tick, 3);
            // The tick is visible only while IsSelected is true on the row's data context.
            tick.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            grid.Children.Add(tick);

            return option;
        }
    }
}
