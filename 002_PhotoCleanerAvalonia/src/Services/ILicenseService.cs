/*
 * Licence activation, the server's offers and the purchase link, as the About page uses them.
 */
namespace PhotoCleaner.Avalonia.Services;

public interface ILicenseService
{
    Task<LicenseActivationOutcome> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AppOffer>> GetOffersAsync(string language, CancellationToken cancellationToken = default);
    Task<string> BuildPurchaseUrlAsync(string tier, string language, string? offerId = null);
}
