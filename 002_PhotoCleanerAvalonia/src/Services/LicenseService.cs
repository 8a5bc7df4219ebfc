/*
 * Turns a typed license key into one fixed form and posts it, with the installation's bearer
 * token, to a configured activation endpoint. The status code and JSON error code become an
 * activation outcome, and on success the entitlement is refreshed so the new tier applies at once.
 * Offers are fetched with the same token and filtered into app-side records. Purchase links are
 * built from a configured or default page plus the tier, the stored referral code, the offer id
 * and the language. A blank endpoint URL, or one containing a brace, counts as not configured, and
 * every network path turns failures into a neutral result except cancellation, which is rethrown.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Options;
using PhotoCleaner.Shared.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PhotoCleaner.Avalonia.Services
{
    /// <summary>
    /// Implementation of <see cref="ILicenseService"/> over the public selletix API.
    /// </summary>
    public partial class LicenseService : ILicenseService
    {
        /// <summary>
        /// Dependencies arrive through the constructor and are never reassigned.
        /// </summary>
        private readonly IHttpClientFactory httpClientFactory;
        private readonly IAuthenticationService authenticationService;
        private readonly IEngagementApiService engagementApiService;
        private readonly IEntitlementService entitlementService;
        private readonly IUserDataService userDataService;
        /// <summary>
        /// Each endpoint is read through Value on every call rather than copied here, and each
        /// method checks it for blanks or braces before use.
        /// </summary>
        private readonly IOptions<ApiEndpointsOptions> apiEndpointsOptions;
        private readonly ILogger<LicenseService> logger;

        /// <summary>Base page opened when no purchase URL is configured.</summary>
        public const string DefaultPurchasePage = "https://www.selletix.com/products/buy.html";

        // PIX-XXXXX-XXXXX-XXXXX-XXXXX from the Licensing Worker.
        [GeneratedRegex(@"^PIX(-[A-Z0-9]{5}){4}$")]
        private static partial Regex LicenseKeyRegex();

        // The installation code: 4-16 upper-case letters or digits.
        [GeneratedRegex("^[A-Z0-9]{4,16}$")]
        private static partial Regex InstallationCodeRegex();

        // Only target ids the public offers feed could have taken — keeps route parameters clean.
        [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,59}$")]
        private static partial Regex OfferIdRegex();

        /// <summary>
        /// Only stores the dependencies; no request is made until a public method is called.
        /// </summary>
        public LicenseService(
            IHttpClientFactory httpClientFactory,
            IAuthenticationService authenticationService,
            IEngagementApiService engagementApiService,
            IEntitlementService entitlementService,
            IUserDataService userDataService,
            IOptions<ApiEndpointsOptions> apiEndpointsOptions,
            ILogger<LicenseService> logger)
        {
            this.httpClientFactory = httpClientFactory;
            this.authenticationService = authenticationService;
            this.engagementApiService = engagementApiService;
            this.entitlementService = entitlementService;
            this.userDataService = userDataService;
            this.apiEndpointsOptions = apiEndpointsOptions;
            this.logger = logger;
        }

        /// <summary>Brings a typed key into the PIX-XXXXX-XXXXX-XXXXX-XXXXX form, or null when it is malformed.</summary>
        public static string? NormalizeKey(string? input)
        {
            // Keep letters and digits only; the hyphens are restored from the fixed format.
            string raw = new string((input ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // Example: "pix-abcde fghij-klmno-pqrst-uvwx1" strips to 23 characters, PIX plus four
            // groups of five; any other length, or a prefix other than PIX, gives null.
            if (raw.Length != 23 || !raw.StartsWith("PIX", StringComparison.Ordinal))
            {
                return null;
            }

            // Slices the 20 characters after PIX at offsets 3, 8, 13 and 18. char.IsLetterOrDigit
            // also keeps non-ASCII letters and digits, so the regex check then rejects any that
            // passed the length test.
            string normalized = $"PIX-{raw.Substring(3, 5)}-{raw.Substring(8, 5)}-{raw.Substring(13, 5)}-{raw.Substring(18, 5)}";
            return LicenseKeyRegex().IsMatch(normalized) ? normalized : null;
        }

        /// <inheritdoc/>
        public async Task<LicenseActivationOutcome> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            string? key = NormalizeKey(licenseKey);
            if (key is null)
            {
                return LicenseActivationOutcome.InvalidKey;
            }

            // An unconfigured URL is reported as Unavailable before any token lookup or network
            // call.
            string url = apiEndpointsOptions.Value.LicenseActivate.Value;
            if (string.IsNullOrWhiteSpace(url) || url.Contains('{'))
            {
                logger.LogWarning("License activation URL is not configured: {Url}", url);
                return LicenseActivationOutcome.Unavailable;
            }

            try
            {
                // Token lookup sits inside the try so that a failing authentication service also
                // ends as Unavailable instead of an exception.
                string? token = await authenticationService.GetTokenAsync(cancellationToken);
                if (string.IsNullOrWhiteSpace(token))
                {
                    // A first run has no stored signature yet: register the installation once.
                    await engagementApiService.CallEngagementApiAsync();
                    // This is the second and last attempt: if the engagement call produced no
                    // token, the user gets NotRegistered and no request is sent without
                    // authorization.
                    token = await authenticationService.GetTokenAsync(cancellationToken);
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        return LicenseActivationOutcome.NotRegistered;
                    }
                }

                // The unnamed client from the factory is used, and the bearer header goes on the
                // request, so the client's default headers are left unchanged.
                HttpClient httpClient = httpClientFactory.CreateClient(string.Empty);
                using HttpRequestMessage request = new(HttpMethod.Post, url)
                {
                    Content = JsonContent.Create(new ActivateRequest { LicenseKey = key })
                };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
                // The body is read even for error statuses because they carry the error code;
                // ReadBodyAsync gives null for non-JSON bodies, and Map then decides by status
                // alone.
                ActivateResponse? body = await ReadBodyAsync(response, cancellationToken);
                LicenseActivationOutcome outcome = Map(response.StatusCode, body);
                // Logs the numeric status beside the mapped outcome so the two can be compared.
                logger.LogInformation("License activation - StatusCode: {StatusCode}, Outcome: {Outcome}", (int)response.StatusCode, outcome);

                // Both success outcomes trigger a refresh; a refresh failure is logged inside
                // RefreshEntitlementAsync and does not change the returned outcome.
                if (outcome is LicenseActivationOutcome.Activated or LicenseActivationOutcome.AlreadyActivated)
                {
                    // Re-read the entitlement now so the new tier applies without an app restart.
                    await RefreshEntitlementAsync(cancellationToken);
                }

                return outcome;
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller; every other failure, network errors included,
                // becomes Unavailable below.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "License activation failed");
                return LicenseActivationOutcome.Unavailable;
            }
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<AppOffer>> GetOffersAsync(string language, CancellationToken cancellationToken = default)
        {
            // Unlike activation, an unconfigured offers URL is not logged and simply yields an
            // empty list.
            string url = apiEndpointsOptions.Value.Offers.Value;
            if (string.IsNullOrWhiteSpace(url) || url.Contains('{'))
            {
                return Array.Empty<AppOffer>();
            }

            try
            {
                string? token = await authenticationService.GetTokenAsync(cancellationToken);
                if (string.IsNullOrWhiteSpace(token))
                {
                    // No registered installation yet (first run): the store has nothing to say.
                    return Array.Empty<AppOffer>();
                }

                HttpClient httpClient = httpClientFactory.CreateClient(string.Empty);
                string requestUrl = $"{url}{(url.Contains('?') ? '&' : '?')}lang={Uri.EscapeDataString(language)}";
                using HttpRequestMessage request = new(HttpMethod.Get, requestUrl);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
                // Any non-success status yields no offers rather than an error for the caller.
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("Offers fetch failed - StatusCode: {StatusCode}", (int)response.StatusCode);
                    return Array.Empty<AppOffer>();
                }

                // A body that reads as null or has no offers array gives an empty list; malformed
                // JSON throws and is caught below.
                OffersResponse? body = await response.Content.ReadFromJsonAsync<OffersResponse>(cancellationToken);
                // Offers without an id or title are dropped. A missing target tier defaults to
                // pro, tier and currency are lower-cased, a blank promo code becomes null, and a
                // details link is kept only when IsHttps accepts it.
                return (body?.Offers ?? new List<OfferDto>())
                    .Where(o => !string.IsNullOrWhiteSpace(o.Id) && !string.IsNullOrWhiteSpace(o.Title))
                    .Select(o => new AppOffer(
                        o.Id,
                        o.Title.Trim(),
                        o.Description?.Trim() ?? string.Empty,
                        (o.TargetTier ?? "pro").Trim().ToLowerInvariant(),
                        o.PriceAmount,
                        o.Currency?.Trim().ToLowerInvariant(),
                        o.DiscountPercent,
                        string.IsNullOrWhiteSpace(o.PromoCode) ? null : o.PromoCode.Trim(),
                        IsHttps(o.DetailsUrl) ? o.DetailsUrl!.Trim() : null,
                        o.ExpiresUtc,
                        o.AppliedAtCheckout))
                    .ToList();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Offers fetch failed");
                return Array.Empty<AppOffer>();
            }
        }

        /// <inheritdoc/>
        public async Task<string> BuildPurchaseUrlAsync(string tier, string language, string? offerId = null)
        {
            ResolvedUrl pageUrl = apiEndpointsOptions.Value.PurchasePage;
            string page = pageUrl.Value;
            // Falls back to DefaultPurchasePage when the configured page is blank or contains a
            // brace.
            if (string.IsNullOrWhiteSpace(page) || page.Contains('{'))
            {
                page = DefaultPurchasePage;
            }

            // The tier names a product line, so it only travels with the Pro page. The free
            // tier has no buy page — and any other value must not redirect the account —
            // so both fall back to the generic page and let the website default the line.
            string requestedTier = (tier ?? string.Empty).Trim().ToLowerInvariant();
            if (requestedTier is not ("pro" or "expert"))
            {
                int cut = page.LastIndexOf('/');
                page = cut > "https://".Length ? page.Substring(0, cut + 1) + "index.html" : page;
            }

            // Parameters are appended in a fixed order: tier, ref, offer, lang; each is added only
            // after its own check passes.
            List<string> query = new();
            if (requestedTier is "pro" or "expert")
            {
                query.Add("tier=" + requestedTier);
            }

            // A missing or malformed stored code only omits ref, because GetInstallationCodeAsync
            // catches every exception and returns null.
            string? code = await GetInstallationCodeAsync();
            if (code is not null)
            {
                query.Add("ref=" + code);
            }

            // The offer lets the store apply its promotion at checkout; only clean
            // catalog ids ever reach the query string.
            string normalizedOffer = (offerId ?? string.Empty).Trim().ToLowerInvariant();
            // Example: " Summer-Sale " becomes "summer-sale" and is added; an empty id fails the
            // first-character rule, and ids longer than 60 characters fail too.
            if (OfferIdRegex().IsMatch(normalizedOffer))
            {
                query.Add("offer=" + normalizedOffer);
            }

            string normalizedLanguage = (language ?? string.Empty).Trim().ToLowerInvariant();
            // Only two-letter codes other than en are sent, so "EN" adds nothing and neither does
            // "pt-br".
            if (normalizedLanguage.Length == 2 && normalizedLanguage != "en")
            {
                query.Add("lang=" + normalizedLanguage);
            }

            // With no parameters the bare page is returned, without a trailing question mark.
            return query.Count == 0 ? page : $"{page}?{string.Join("&", query)}";
        }

        /// <summary>The locally stored installation code, or null when not a well-formed code.</summary>
        private async Task<string?> GetInstallationCodeAsync()
        {
            try
            {
                // A null user-data object and any loading error both lead to null. The code is
                // trimmed and upper-cased before the 4 to 16 character check, so " ab12 " is
                // returned as "AB12".
                string? stored = (await userDataService.LoadUserDataAsync())?.ReferralCode;
                string? code = stored?.Trim().ToUpperInvariant();
                return code is not null && InstallationCodeRegex().IsMatch(code) ? code : null;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read the installation code for the purchase link");
                return null;
            }
        }

        /// <summary>
        /// Calls the engagement API before asking the entitlement service to refresh. Only
        /// cancellation escapes, so an activation the server accepted is still reported as
        /// accepted.
        /// </summary>
        private async Task RefreshEntitlementAsync(CancellationToken cancellationToken)
        {
            try
            {
                await engagementApiService.CallEngagementApiAsync();
                await entitlementService.RefreshAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Entitlement refresh after license activation failed; it will apply on the next launch");
            }
        }

        /// <summary>
        /// Maps the Worker's HTTP status plus error code onto a user-facing outcome. Only 2xx is
        /// trusted — a Cloudflare-edge 401/403 carries the same error string as the Worker's own.
        /// </summary>
        private static LicenseActivationOutcome Map(HttpStatusCode statusCode, ActivateResponse? body)
        {
            int code = (int)statusCode;
            if (code is >= 200 and < 300)
            {
                // Any 2xx counts as success, and the body's status only separates AlreadyActivated
                // from Activated, so an empty or unparseable success body reads as Activated.
                return body?.Status == "already_activated"
                    ? LicenseActivationOutcome.AlreadyActivated
                    : LicenseActivationOutcome.Activated;
            }

            // For other statuses a known error code decides first. Without one, 401 and 403 map to
            // NotRegistered and every other status, such as 500 or a 502 with an HTML body, maps
            // to Unavailable.
            return body?.Error switch
            {
                "invalid_license_key" => LicenseActivationOutcome.InvalidKey,
                "license_not_found" => LicenseActivationOutcome.NotFound,
                "license_already_activated" => LicenseActivationOutcome.ActivatedElsewhere,
                "license_revoked" => LicenseActivationOutcome.Revoked,
                "unauthorized" or "user_not_found" => LicenseActivationOutcome.NotRegistered,
                _ => statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? LicenseActivationOutcome.NotRegistered
                    : LicenseActivationOutcome.Unavailable
            };
        }

        /// <summary>Reads the JSON body, or null when absent/unparseable (Cloudflare edge errors are HTML).</summary>
        private static async Task<ActivateResponse?> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            try
            {
                // Any content or parse failure gives null, but cancellation is not caught, so it
                // reaches ActivateAsync and is rethrown there.
                return await response.Content.ReadFromJsonAsync<ActivateResponse>(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>Only absolute https links may replace the button — never text, never http.</summary>
        private static bool IsHttps(string? url)
        {
            return !string.IsNullOrWhiteSpace(url)
                && Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)
                && uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Serialized as a single licenseKey property, the only field the activation body sends.
        /// </summary>
        private sealed class ActivateRequest
        {
            [JsonPropertyName("licenseKey")]
            public string LicenseKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Success bodies carry status and error bodies carry error; either may be missing, which
        /// Map handles through its null checks.
        /// </summary>
        private sealed class ActivateResponse
        {
            [JsonPropertyName("status")]
            public string? Status { get; set; }

            [JsonPropertyName("tier")]
            public string? Tier { get; set; }

            [JsonPropertyName("error")]
            public string? Error { get; set; }
        }

        /// <summary>
        /// Wrapper of the offers response; a missing offers property stays null and is treated as
        /// no offers.
        /// </summary>
        private sealed class OffersResponse
        {
            [JsonPropertyName("offers")]
            public List<OfferDto>? Offers { get; set; }
        }

        /// <summary>
        /// Every JSON field is optional: price, discount and expiry stay null when absent, while a
        /// missing appliedAtCheckout reads as false.
        /// </summary>
        private sealed class OfferDto
        {
            [JsonPropertyName("id")]
            public string? Id { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("description")]
            public string? Description { get; set; }

            [JsonPropertyName("targetTier")]
            public string? TargetTier { get; set; }

            [JsonPropertyName("priceAmount")]
            public long? PriceAmount { get; set; }

            [JsonPropertyName("currency")]
            public string? Currency { get; set; }

            [JsonPropertyName("discountPercent")]
            public int? DiscountPercent { get; set; }

            [JsonPropertyName("promoCode")]
            public string? PromoCode { get; set; }

            [JsonPropertyName("detailsUrl")]
            public string? DetailsUrl { get; set; }

            [JsonPropertyName("expiresUtc")]
            public DateTimeOffset? ExpiresUtc { get; set; }

            [JsonPropertyName("appliedAtCheckout")]
            public bool AppliedAtCheckout { get; set; }
        }
    }
}
