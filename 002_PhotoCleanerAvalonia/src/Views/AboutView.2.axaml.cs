/*
 * Builds the visual tree for a promotional offer card in code and returns it as a detached
 * control. No DataContext is set here, so every plain Binding resolves against whatever offer
 * object the surrounding DataContext supplies, and localized labels come from its Loc path.
 * Brushes and the monospace font are attached through BindResource as resource observables, so
 * they follow resource changes. Boolean properties of the offer object switch the price badge,
 * promo row, checkout and expiry notes, and details button on or off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PhotoCleaner.Avalonia.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// Binds to the resource observable rather than reading the key once, so the property updates
    /// whenever the resource resolved from this control and its ancestors changes, including after
    /// the control joins a tree.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    /// <summary>
    /// The caller must place the returned Border and give it a DataContext exposing Title,
    /// PriceText, Description, PromoCode, ExpiresText, Loc, the Has and IsAppliedAtCheckout flags,
    /// and both commands, or those bindings produce no value.
    /// </summary>
    private static Control BuildOfferCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 16, 18, 16),
            Margin = new Thickness(0, 0, 0, 10),
            BorderThickness = new Thickness(1),
        };
        BindResource(card, Border.BackgroundProperty, "BrandGradSoft");
        BindResource(card, Border.BorderBrushProperty, "BorderCol");

        // Column 0 takes the leftover width for text, column 1 is a fixed 18-pixel gap, and column
        // 2 sizes to the buttons; with 500 of interior width and 120-wide buttons the text column
        // gets 500 - 18 - 120 = 362.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,18,Auto"),
        };
        card.Child = grid;

        // Left column: offer text
        var info = new StackPanel { Spacing = 5 };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        info.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.ExtraBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(title, TextBlock.ForegroundProperty, "TextCol");
        header.Children.Add(title);

        var priceBadge = new Border
        {
            CornerRadius = new CornerRadius(100),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(priceBadge, Border.BackgroundProperty, "BrandGrad");
        // When HasPrice is false the badge is hidden and takes no layout space in the header, so
        // the title stands alone.
        priceBadge.Bind(Visual.IsVisibleProperty, new Binding("HasPrice"));
        header.Children.Add(priceBadge);

        // This foreground is a fixed white brush, not resource-bound, so unlike the other text it
        // does not follow theme resource changes.
        var price = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
        };
        price.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        priceBadge.Child = price;

        var description = new TextBlock
        {
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindResource(description, TextBlock.ForegroundProperty, "TextMid");
        info.Children.Add(description);

        // Promo code row
        var promoRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The label, code box and hint are hidden together by this one binding when HasPromoCode
        // is false.
        promoRow.Bind(Visual.IsVisibleProperty, new Binding("HasPromoCode"));
        info.Children.Add(promoRow);

        var codeLabel = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        codeLabel.Bind(TextBlock.TextProperty, new Binding("Loc.OffCode"));
        BindResource(codeLabel, TextBlock.ForegroundProperty, "TextDim");
        promoRow.Children.Add(codeLabel);

        var codeBox = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 3, 9, 3),
            BorderThickness = new Thickness(1),
        };
        BindResource(codeBox, Border.BackgroundProperty, "InputBg");
        BindResource(codeBox, Border.BorderBrushProperty, "BorderHi");
        // The same Loc.OffCodeHint string serves as the box's tooltip and as the visible hint text
        // next to it.
        codeBox.Bind(ToolTip.TipProperty, new Binding("Loc.OffCodeHint"));
        promoRow.Children.Add(codeBox);

        // A SelectableTextBlock lets the user select and copy the code text.
        var code = new SelectableTextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
        };
        BindResource(code, TextBlock.FontFamilyProperty, "MonoFont");
        code.Bind(TextBlock.TextProperty, new Binding("PromoCode"));
        BindResource(code, TextBlock.ForegroundProperty, "TextCol");
        codeBox.Child = code;

        var codeHint = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        codeHint.Bind(TextBlock.TextProperty, new Binding("Loc.OffCodeHint"));
        BindResource(codeHint, TextBlock.ForegroundProperty, "TextDim");
        promoRow.Children.Add(codeHint);

        var autoApplied = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        autoApplied.Bind(TextBlock.TextProperty, new Binding("Loc.OffAutoApplied"));
        // Shown only when IsAppliedAtCheckout is true, independent of whether a promo code row is
        // visible.
        autoApplied.Bind(Visual.IsVisibleProperty, new Binding("IsAppliedAtCheckout"));
        BindResource(autoApplied, TextBlock.ForegroundProperty, "OkCol");
        info.Children.Add(autoApplied);

        var expires = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 2, 0, 0),
        };
        expires.Bind(TextBlock.TextProperty, new Binding("ExpiresText"));
        // Visibility comes from HasExpiry, not from whether ExpiresText is empty.
        expires.Bind(Visual.IsVisibleProperty, new Binding("HasExpiry"));
        BindResource(expires, TextBlock.ForegroundProperty, "WarnCol");
        info.Children.Add(expires);

        // Right column: actions
        var actions = new StackPanel
        {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Goes into column 2, skipping the gap column 1.
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var buyButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        buyButton.Classes.Add("primary");
        buyButton.Classes.Add("btn-sm");
        // Avalonia disables a button whose bound command reports CanExecute false, so BuyCommand
        // controls both the action and the enabled state.
        buyButton.Bind(Button.CommandProperty, new Binding("BuyCommand"));
        var buyText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        buyText.Bind(TextBlock.TextProperty, new Binding("Loc.OffGet"));
        buyButton.Content = buyText;
        actions.Children.Add(buyButton);

        var detailsButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        detailsButton.Classes.Add("ghost");
        detailsButton.Classes.Add("btn-sm");
        detailsButton.Bind(Button.CommandProperty, new Binding("OpenDetailsCommand"));
        // Only the details button can be hidden; with both buttons stretched, they share the width
        // of the widest one.
        detailsButton.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));
        var detailsText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        detailsText.Bind(TextBlock.TextProperty, new Binding("Loc.OffDetails"));
        detailsButton.Content = detailsText;
        actions.Children.Add(detailsButton);

        // Returning the outer Border keeps the padding, rounded corners and resource-bound brushes
        // around the grid.
        return card;
    }
}
