/*
 * The share page's channels and the app's download link. All lists the tiles in grid order, two
 * rows of five: each has a two-letter source code (Src) that the download link carries, so a visit
 * can be traced to the tile it came from, and a builder for the channel's own share address.
 * Channels whose address can carry text get the message and link prefilled; the others open with
 * the link only, or with nothing, and the user pastes the message copied beforehand. The download
 * link is the configured referral landing page with src= appended.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PhotoOrganizer.Core.Options;

namespace PhotoCleaner.Avalonia.Models;

public static class ShareChannels
{
    /// <summary>Used when no landing page is configured or the app's container is not built.</summary>
    private const string FallbackLandingPage = "https://www.photo-app.example/index.html";

    public static IReadOnlyList<ShareChannel> All { get; } =
    [
        new ShareChannel
        {
            Id = "whatsapp", Name = "WhatsApp", Src = "WA", Row = 0, Column = 0,
            PreFilled = true, BadgeColor = "#25D366", Monogram = "W",
            BuildOpenUrl = (link, body, _) => $"https://wa.me/?text={Esc(Text(link, body))}"
        },
        new ShareChannel
        {
            Id = "telegram", Name = "Telegram", Src = "TG", Row = 0, Column = 1,
            PreFilled = true, BadgeColor = "#229ED9", Monogram = "T",
            BuildOpenUrl = (link, body, _) => $"https://t.me/share/url?url={Esc(link)}&text={Esc(body)}"
        },
        new ShareChannel
        {
            Id = "facebook", Name = "Facebook", Src = "FB", Row = 0, Column = 2,
            BadgeColor = "#1877F2", Monogram = "f",
            BuildOpenUrl = (link, _, _) => $"https://www.facebook.com/sharer/sharer.php?u={Esc(link)}"
        },
        new ShareChannel
        {
            Id = "x", Name = "X", Src = "XW", Row = 0, Column = 3,
            PreFilled = true, BadgeColor = "#000000", Monogram = "X",
            BuildOpenUrl = (link, body, _) => $"https://twitter.com/intent/tweet?text={Esc(Text(link, body))}"
        },
        new ShareChannel
        {
            Id = "linkedin", Name = "LinkedIn", Src = "LI", Row = 0, Column = 4,
            BadgeColor = "#0A66C2", Monogram = "L",
            BuildOpenUrl = (link, _, _) => $"https://www.linkedin.com/sharing/share-offsite/?url={Esc(link)}"
        },
        new ShareChannel
        {
            // No share address exists: the app opens and the copied link is pasted.
            Id = "instagram", Name = "Instagram", Src = "IG", Row = 1, Column = 0,
            BadgeStyle = ShareBadgeStyle.InstagramGradient, Monogram = "I",
            BuildOpenUrl = (_, _, _) => "https://www.instagram.com/"
        },
        new ShareChannel
        {
            Id = "reddit", Name = "Reddit", Src = "RD", Row = 1, Column = 1,
            PreFilled = true, BadgeColor = "#FF4500", Monogram = "R",
            BuildOpenUrl = (link, body, _) => $"https://www.reddit.com/submit?url={Esc(link)}&title={Esc(body)}"
        },
        new ShareChannel
        {
            Id = "gmail", Name = "Gmail", Src = "GM", Row = 1, Column = 2,
            PreFilled = true, BadgeColor = "#EA4335", IsMail = true,
            BuildOpenUrl = (link, body, subject) =>
                $"https://mail.google.com/mail/?view=cm&fs=1&su={Esc(subject ?? string.Empty)}&body={Esc(Text(link, body))}"
        },
        new ShareChannel
        {
            Id = "outlook", Name = "Outlook", Src = "OL", Row = 1, Column = 3,
            PreFilled = true, BadgeColor = "#0078D4", IsMail = true,
            BuildOpenUrl = (link, body, subject) =>
                $"https://outlook.live.com/mail/0/deeplink/compose?subject={Esc(subject ?? string.Empty)}&body={Esc(Text(link, body))}"
        },
        new ShareChannel
        {
            // No name: the tile shows the localized "e-mail" word. Opens the default mail app.
            Id = "email", Src = "EM", Row = 1, Column = 4,
            PreFilled = true, BadgeStyle = ShareBadgeStyle.BrandGradient, IsMail = true,
            BuildOpenUrl = (link, body, subject) =>
                $"mailto:?subject={Esc(subject ?? string.Empty)}&body={Esc(Text(link, body))}"
        },
    ];

    /// <summary>
    /// The download link tagged with the code of the place it was shared from, for example
    /// "LK" for the copied link, "QR" for the QR code or a tile's <see cref="ShareChannel.Src"/>.
    /// </summary>
    public static string DownloadLink(string code)
    {
        var page = LandingPage();
        return $"{page}{(page.Contains('?') ? '&' : '?')}src={Esc(code)}";
    }

    /// <summary>The referral landing page from ApiEndpoints, or the fallback page.</summary>
    private static string LandingPage()
    {
        var configured = App.ServiceProvider?
            .GetService<IOptions<ApiEndpointsOptions>>()?
            .Value.ReferralLandingPage.Value;
        return string.IsNullOrWhiteSpace(configured) || configured.Contains('{')
            ? FallbackLandingPage
            : configured.Trim();
    }

    /// <summary>The message followed by the link, as one text for channels with a single field.</summary>
    private static string Text(string link, string body) =>
        string.IsNullOrWhiteSpace(body) ? link : $"{body} {link}";

    private static string Esc(string value) => Uri.EscapeDataString(value);
}
