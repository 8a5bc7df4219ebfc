/*
 * Turns an AppOffer into bindable text and commands for an offer card. The price or discount is
 * formatted once at construction. The expiry caption is recomputed whenever the localization
 * service raises a change, and its culture is picked from the current language. Buying and opening
 * details are handed to callbacks from the caller, so the card itself never buys anything or
 * navigates.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Mime;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels;

public sealed class OfferItemViewModel : BaseViewModel
{
    private readonly AppOffer _offer;

    public OfferItemViewModel(AppOffer offer, Func<AppOffer, System.Threading.Tasks.Task> buy, Action<string> openUrl)
    {
        _offer = offer;
        // Computed once: PriceText never changes after construction, so HasPrice stays fixed too.
        PriceText = FormatPrice(offer);
        BuyCommand = new AsyncRelayCommand(() => buy(offer));
        // Does nothing when DetailsUrl is null or empty, which matches HasDetails.
        OpenDetailsCommand = new RelayCommand(() =>
        {
            if (!string.IsNullOrEmpty(offer.DetailsUrl))
                openUrl(offer.DetailsUrl!);
        });

        // Keep the "valid until" caption in the active UI language.
        // The service holds this card only weakly, so a discarded card can be collected.
        var loc = Loc;
        var weakSelf = new WeakReference<OfferItemViewModel>(this);
        PropertyChangedEventHandler? handler = null;
        handler = (_, _) =>
        {
            if (weakSelf.TryGetTarget(out var self))
                self.OnPropertyChanged(nameof(ExpiresText));
            else
                loc.PropertyChanged -= handler;
        };
        loc.PropertyChanged += handler;
    }

    public string Title => _offer.Title;
    public string Description => _offer.Description;

    public string PriceText { get; }
    public bool HasPrice => PriceText.Length > 0;

    public string PromoCode => _offer.PromoCode ?? string.Empty;
    public bool HasPromoCode => PromoCode.Length > 0;

    public bool IsAppliedAtCheckout => _offer.AppliedAtCheckout;

    /// <summary>
    /// Converts the UTC expiry to local time, prints it as a short date in the language's culture
    /// and places it inside the localized OffUntilFormat template.
    /// </summary>
    public string ExpiresText =>
        _offer.ExpiresUtc is { } date
            ? string.Format(Loc.OffUntilFormat, date.ToLocalTime().ToString("d", CultureFor(Loc.Language)))
            : string.Empty;

    public bool HasExpiry => _offer.ExpiresUtc.HasValue;

    public bool HasDetails => !string.IsNullOrEmpty(_offer.DetailsUrl);

    public ICommand BuyCommand { get; }
    public ICommand OpenDetailsCommand { get; }

    public static string FormatPrice(AppOffer offer)
    {
        // A discount percentage wins over any amount: a percent of 20 gives "-20%" even when
        // PriceAmount is also set.
        if (offer.DiscountPercent is { } percent)
            return $"-{percent}%";
        if (offer.PriceAmount is not { } cents)
            return string.Empty;

        // PriceAmount is in cents: 1999 becomes 19.99m and 2000 becomes 20m.
        var amount = cents / 100m;
        // A missing currency counts as euros, and lowercasing makes the match case-insensitive.
        var currency = (offer.Currency ?? "eur").ToLowerInvariant();
        if (currency == "eur")
        {
            var culture = CultureInfo.GetCultureInfo("fr-FR");
            // Whole euro amounts drop the decimals: 20m prints "20 €", while 19.99m prints "19,99
            // €" with the French decimal comma.
            return amount == decimal.Truncate(amount)
                ? amount.ToString("0", culture) + " €"
                : amount.ToString("0.00", culture) + " €";
        }
        // Other currencies use a dot and the upper-case code: 1999 cents in "usd" gives "19.99
        // USD".
        return amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + currency.ToUpperInvariant();
    }

    private static CultureInfo CultureFor(string language)
    {
        try
        {
            // Unlisted languages, English included, fall back to British date formatting.
            var name = language switch
            {
                "fr" => "fr-FR",
                "es" => "es-ES",
                "de" => "de-DE",
                "it" => "it-IT",
                "pt" => "pt-PT",
                _ => "en-GB"
            };
            return CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
