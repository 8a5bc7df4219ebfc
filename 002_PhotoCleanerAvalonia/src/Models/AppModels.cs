/*
 * Plain data types for the app. NavEntry is a back-stack entry that records its page key, creation
 * time and a settable scroll offset. Two immutable records hold a language and a staged import
 * file. ShareChannel is a share tile whose id, image, grid position and URL builder must be set at
 * initialization, or the code does not compile. A tile's BuildOpenUrl takes the link, the body and
 * an optional subject, and may return null. BadgeColor defaults to black when not set.
 */
namespace PhotoCleaner.Avalonia.Models;

/// <summary>
/// One entry of the per-session back navigation stack: the page the user was on and how far
/// it was scrolled when they navigated away.
/// </summary>
public sealed class NavEntry(string pageKey)
{
    public string PageKey { get; } = pageKey;

    /// <summary>
    /// Stamped once in UTC when the entry is created, not when the page is left.
    /// </summary>
    public DateTime VisitedAtUtc { get; } = DateTime.UtcNow;

    /// <summary>Vertical scroll of the page when left.</summary>
    public double ScrollOffset { get; set; }
}

/// <summary>
/// Records compare by value, so two instances with equal fields are equal.
/// </summary>
public sealed record AppLanguage(string Code, string NativeName);
public sealed record ImportStagedFile(string Path, long Size, DateTime ModifiedUtc, bool IsVideo);

/// <summary>
/// A share channel, rendered as one tile in a share grid. Clicking the tile calls
/// <see cref="BuildOpenUrl"/> with the user's current link and text.
/// </summary>
public sealed class ShareChannel
{
    /// <summary>Stable identifier of the channel.</summary>
    public required string Id { get; init; }

    /// <summary>Display name on the tile.</summary>
    public string? Name { get; init; }

    /// <summary>Image source of the tile.</summary>
    public required string Src { get; init; }

    /// <summary>
    /// True for channels whose share URL carries prefilled text; false for channels where
    /// the user pastes the text manually from the clipboard.
    /// </summary>
    public bool PreFilled { get; init; }

    /// <summary>0-indexed row in the grid.</summary>
    public required int Row { get; init; }

    /// <summary>0-indexed column in the grid.</summary>
    public required int Column { get; init; }

    /// <summary>How the tile's badge is drawn.</summary>
    public ShareBadgeStyle BadgeStyle { get; init; }

    /// <summary>Badge color of the tile.</summary>
    public string BadgeColor { get; init; } = "#000000";

    /// <summary>Optional branded logo that replaces <see cref="Src"/>.</summary>
    public string? LogoPath { get; init; }

    /// <summary>Optional single-letter placeholder shown on the tile.</summary>
    public string? Monogram { get; init; }

    /// <summary>
    /// Builds the full share URL for this channel given the user's link, the text to
    /// prefill, and an optional email subject.
    /// </summary>
    public required Func<string /*link*/, string /*body*/, string? /*subject*/, string?> BuildOpenUrl { get; init; }

    /// <summary>True for the mail-provider tiles.</summary>
    public bool IsMail { get; init; }
}
