/*
 * Handles terms acceptance. The published version is fetched and may be null, IsAcceptanceRequired
 * decides from that version whether the user must accept, and AcceptTerms records the accepted
 * version. HasAcceptedTerms and TermsUrl are read-only.
 */
namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Gates Terms of Service acceptance.
/// </summary>
public interface ITermsOfServiceService
{
    bool HasAcceptedTerms { get; }
    string TermsUrl { get; }

    /// <summary>
    /// Returns the currently published Terms of Service version, or null when it could not be retrieved.
    /// </summary>
    Task<string?> GetCurrentTermsVersionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the user must accept the terms for <paramref name="currentTermsVersion"/>.
    /// </summary>
    bool IsAcceptanceRequired(string? currentTermsVersion);

    void AcceptTerms(string termsVersion);
}
