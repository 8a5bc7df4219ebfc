/*
 * Builds in code the clickable button for one library choice. Every binding without a Source
 * resolves against the DataContext the button inherits, so each button expects a per-library item
 * with SelectCommand, IsDefault, IsPool, DisplayName, BadgeText, Path and IsSelected. The content
 * is a four-column grid: icon, gap, details, tick. Brushes, geometries and themes fetched with
 * FindResource are read once, at build time, and become null if missing or of another type. The
 * name and path foregrounds instead follow their resources live.
 */
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Data;
using Avalonia.Styling;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace PhotoCleaner.Avalonia.Views;
public partial class DirectorySelectionView : UserControl
{
    private Button BuildLibraryOption()
    {
        var option = new Button();
        option.Classes.Add("lib-option");
        // Clicking runs the item's SelectCommand with no command parameter, since only the command
        // is bound.
        option.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        // Column 0 holds the 32-pixel icon and column 1 is a 10-pixel gap. Column 2 takes all the
        // remaining width, which is what lets the path text trim.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,10,*,10")
        };
        option.Content = grid;

        // Leading icon: star for the default library, folder otherwise
        var iconPanel = new Panel { Width = 32, Height = 32 };
        grid.Children.Add(iconPanel);
        Grid.SetColumn(iconPanel, 0);

        var defaultIcon = new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = this.FindResource("BrandGrad") as IBrush
        };
        iconPanel.Children.Add(defaultIcon);
        // Both icon borders sit stacked in the same Panel. This binding and the negated
        // "!IsDefault" binding below make exactly one of them visible at a time.
        defaultIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
        defaultIcon.Child = new ShapePath
        {
            Data = this.FindResource("IcoStar") as Geometry,
            Fill = Brushes.White,
            Stretch = Stretch.Uniform,
            Width = 15,
            Height = 15
        };

        var folderIcon = new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = this.FindResource("BrandGradSoft") as IBrush
        };
        iconPanel.Children.Add(folderIcon);
        folderIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsDefault"));
        folderIcon.Child = new PathIcon
        {
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Width = 16,
            Height = 16,
            Data = this.FindResource("IcoFolder") as Geometry,
            Foreground = this.FindResource("BrandMagentaBrush") as IBrush
        };

        // Name, badges and path
        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0
        };
        // MinWidth 0 lets the star column squeeze the details, so long text is cut instead of
        // pushing the tick aside.
        grid.Children.Add(details);
        Grid.SetColumn(details, 2);

        var titleRow = new WrapPanel();
        details.Children.Add(titleRow);

        var nameText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 8, 0)
        };
        titleRow.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // A resource observable re-applies the brush when the TextCol resource changes, for
        // example on a theme switch. FindResource values above would not follow such a change.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextCol"));

        var defaultBadge = new Border { VerticalAlignment = VerticalAlignment.Center };
        defaultBadge.Classes.Add("lib-badge");
        titleRow.Children.Add(defaultBadge);
        // The badge shows only for the default library, and its text is the item's own BadgeText.
        defaultBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
        var defaultBadgeText = new TextBlock();
        defaultBadgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        defaultBadge.Child = defaultBadgeText;

        var poolBadge = new Border { VerticalAlignment = VerticalAlignment.Center };
        poolBadge.Classes.Add("lib-badge");
        titleRow.Children.Add(poolBadge);
        poolBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPool"));
        var poolBadgeText = new TextBlock();
        // Source overrides the DataContext, so this text comes from the localization object and
        // refreshes only through its change notifications.
        poolBadgeText.Bind(TextBlock.TextProperty, new Binding("LibLayoutPoolBadge") { Source = LocalizationManager.Instance });
        poolBadge.Child = poolBadgeText;

        // CharacterEllipsis cuts a long path at its end with "…" once it exceeds column 2.
        var pathText = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        pathText.Classes.Add("mono");
        details.Children.Add(pathText);
        pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
        pathText.Bind(TextBlock.ForegroundProperty, pathText.GetResourceObservable("TextDim"));

        // Selection tick
        var tick = new PathIcon
        {
            Width = 16,
            Height = 16,
            Theme = this.FindResource("StrokeIcon") as ControlTheme,
            Data = this.FindResource("IcoTick") as Geometry,
            Foreground = this.FindResource("BrandMagentaBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(tick);
        Grid.SetColumn(tick, 3);
        // Hiding the tick leaves its fixed column in place, so the details width stays the same as
        // the selection moves.
        tick.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

        return option;
    }
}
