/*
 * Settings bound from the "ApiEndpoints" configuration section, one ResolvedUrl per named
 * endpoint. The null! initializers only silence nullability warnings: a key missing from
 * configuration leaves its property null, so code reading these settings gets null rather than a
 * default URL.
 */
using PhotoCleaner.Shared.Configuration;

namespace PhotoOrganizer.Core.Options;

public class ApiEndpointsOptions
{
    public const string SectionName = "ApiEndpoints";

    public ResolvedUrl EngagementApi { get; set; } = null!;
    public ResolvedUrl ReferralRegistration { get; set; } = null!;
    public ResolvedUrl UpdateCheck { get; set; } = null!;
    public ResolvedUrl ReferralLandingPage { get; set; } = null!;
    public ResolvedUrl ReferralTracking { get; set; } = null!;
    public ResolvedUrl SupportContact { get; set; } = null!;
    public ResolvedUrl ThankYouPage { get; set; } = null!;
    public ResolvedUrl NotifySignup { get; set; } = null!;
    public ResolvedUrl Messages { get; set; } = null!;
    public ResolvedUrl AgentDownload { get; set; } = null!;
    public ResolvedUrl AgentFeed { get; set; } = null!;
    public ResolvedUrl TermsOfService { get; set; } = null!;
    public ResolvedUrl LegalVersions { get; set; } = null!;
    public ResolvedUrl LicenseActivate { get; set; } = null!;
    public ResolvedUrl Offers { get; set; } = null!;
    public ResolvedUrl PurchasePage { get; set; } = null!;
}
