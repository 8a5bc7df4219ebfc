/*
 * Turns the claims of the engagement JWT kept in user data into an Entitlement and caches it under
 * a lock. Reading Current returns the cached value at once. When the cache has lapsed, that read
 * also starts one background RefreshAsync, so callers can see a stale value until the refresh
 * finishes. RefreshAsync loads the token, resolves it, swaps the cache and raises Changed when the
 * tier differs. HasFeature decides from explicit "feat" grants when the token carries any, and
 * otherwise compares the tier with MinimumTier.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Entitlement is derived from the signed engagement JWT. Refreshed on cache expiry and after
/// each engagement POST.
/// </summary>
public sealed class EntitlementService : IEntitlementService
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    private readonly IUserDataService _userDataService;
    private readonly ILogger<EntitlementService> _logger;
    /// <summary>
    /// Guards _current, _nextReloadUtc and _reloadInFlight.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Starts as Free with an expired reload time, so the first Current read triggers a refresh but
    /// still returns Free itself.
    /// </summary>
    private Entitlement _current = Entitlement.Free;
    private DateTime _nextReloadUtc = DateTime.MinValue;
    private bool _reloadInFlight;

    public EntitlementService(IUserDataService userDataService, ILogger<EntitlementService> logger)
    {
        _userDataService = userDataService;
        _logger = logger;
    }

    /// <summary>
    /// Raised only when the tier changes, not when only features change. It runs outside the lock
    /// on whichever thread ran RefreshAsync.
    /// </summary>
    public event EventHandler? Changed;

    public Entitlement Current
    {
        get
        {
            EnsureFresh();
            lock (_lock)
                return _current;
        }
    }

    public bool HasFeature(ProductFeature feature)
    {
        var entitlement = Current;
        // Once any feat grant exists, tier is ignored. For example, an Expert token whose only
        // grant is "AutomationRules" answers false for every other feature.
        if (entitlement.Features.Count > 0)
            return entitlement.Features.ContainsKey(feature.ToString());

        return TierGrants(entitlement.Tier, MinimumTier(feature));
    }

    /// <summary>
    /// Trial does not grant by its own position in the enum. It grants only requirements at or
    /// below Free. Every other tier grants when it is at or above the requirement in enum order.
    /// </summary>
    private static bool TierGrants(ProductTier tier, ProductTier required) => tier switch
    {
        ProductTier.Trial => required <= ProductTier.Free,
        _ => tier >= required,
    };

    /// <summary>
    /// Watermark removal and automation rules need Expert, and every other feature needs Pro.
    /// </summary>
    public ProductTier MinimumTier(ProductFeature feature) => feature switch
    {
        ProductFeature.PhotoEditingWatermarkRemoval or ProductFeature.AutomationRules => ProductTier.Expert,
        _ => ProductTier.Pro,
    };

    public int? GetLimit(ProductFeature feature)
    {
        // Null means either no grant or a grant without a limit; callers cannot tell these apart
        // here.
        return Current.Features.TryGetValue(feature.ToString(), out var grant) ? grant.Limit : null;
    }

    public bool IsEnforced(ProductFeature feature)
    {
        return Current.Features.TryGetValue(feature.ToString(), out var grant) && grant.Enforced;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var userData = await _userDataService.LoadUserDataAsync().ConfigureAwait(false);
        // Missing user data or a missing token resolves to Free.
        var next = Resolve(userData?.Token);

        ProductTier previousTier;
        lock (_lock)
        {
            previousTier = _current.Tier;
            _current = next;
            // The next reload is scheduled even when the result is Free, so a missing token is
            // retried at most every five minutes through Current.
            _nextReloadUtc = DateTime.UtcNow.Add(CacheDuration);
        }

        if (next.Tier != previousTier)
        {
            _logger.LogInformation("Entitlement tier changed: {PreviousTier} -> {Tier}", previousTier, next.Tier);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Interprets the claims of the engagement JWT as the entitlement. The token is read, not
    /// validated; an unreadable or missing token yields Free.
    /// </summary>
    internal static Entitlement Resolve(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return Entitlement.Free;

        try
        {
            var handler = new JwtSecurityTokenHandler();
            if (!handler.CanReadToken(token))
                return Entitlement.Free;

            var securityToken = handler.ReadJwtToken(token);
            // Only the first "tier" claim counts, and a missing or unknown value gives Free.
            var tier = ParseTier(securityToken.Claims.FirstOrDefault(c => c.Type == "tier")?.Value);
            var licenseKey = securityToken.Claims.FirstOrDefault(c => c.Type == "lic")?.Value;
            var features = ParseFeatures(securityToken.Claims.Where(c => c.Type == "feat").Select(c => c.Value));
            // JwtSecurityToken reports an absent exp or iat as DateTime.MinValue, which is mapped
            // to null here.
            DateTimeOffset? validTo = securityToken.ValidTo != DateTime.MinValue ? securityToken.ValidTo : null;

            DateTimeOffset? issuedAt = securityToken.IssuedAt != DateTime.MinValue ? securityToken.IssuedAt : null;
            var futureProtectionExpiresAt = ParseUnixClaim(securityToken.Claims.FirstOrDefault(c => c.Type == "fut")?.Value);

            // Trial end fence: once the tier end time has passed, the local entitlement is Free.
            var tierEnd = ParseUnixClaim(securityToken.Claims.FirstOrDefault(c => c.Type == "tend")?.Value);
            // For example, a tend claim one second in the past yields tier Free with no features.
            // The license key and timestamps are still kept in the result.
            if (tierEnd.HasValue && tierEnd.Value <= DateTimeOffset.UtcNow)
            {
                tier = ProductTier.Free;
                features = new Dictionary<string, FeatureGrant>();
            }

            return new Entitlement(tier, licenseKey, validTo, issuedAt, features, futureProtectionExpiresAt, tierEnd);
        }
        catch
        {
            return Entitlement.Free;
        }
    }

    /// <summary>
    /// Non-numeric text gives null. Seconds outside the range DateTimeOffset accepts throw, and
    /// Resolve's catch then returns Free.
    /// </summary>
    private static DateTimeOffset? ParseUnixClaim(string? value) =>
        long.TryParse(value, out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;

    private static ProductTier ParseTier(string? value) => value?.ToLowerInvariant() switch
    {
        "trial" => ProductTier.Trial,
        "pro" => ProductTier.Pro,
        "expert" => ProductTier.Expert,
        "business" => ProductTier.Business,
        _ => ProductTier.Free,
    };

    /// <summary>
    /// "Feature:limit", "Feature:limit:e" or "Feature:e". Limit null = unlimited. ":e" set = the
    /// gate is enforced; unset = the gate's value is recorded, not enforced.
    /// </summary>
    private static IReadOnlyDictionary<string, FeatureGrant> ParseFeatures(IEnumerable<string> entries)
    {
        var features = new Dictionary<string, FeatureGrant>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // Empty segments are dropped, so "X::e" reads as "X:e". For example,
            // "AutomationRules:10:e" gives limit 10, enforced. A name that is not a ProductFeature
            // is skipped.
            var parts = entry.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0 || !Enum.TryParse<ProductFeature>(parts[0], ignoreCase: true, out _))
                continue;

            int? limit = null;
            var enforced = false;
            foreach (var part in parts.Skip(1))
            {
                if (part.Equals("e", StringComparison.OrdinalIgnoreCase))
                    enforced = true;
                else if (int.TryParse(part, out var parsed))
                    limit = parsed;
            }

            // A duplicate feature replaces the earlier entry. If several numbers appear, the last
            // one wins. Keys compare case-insensitively.
            features[parts[0]] = new FeatureGrant(limit, enforced);
        }

        return features;
    }

    /// <summary>
    /// Never blocks the caller. The in-flight flag keeps at most one background refresh running,
    /// and the finally block clears it even when the refresh throws.
    /// </summary>
    private void EnsureFresh()
    {
        lock (_lock)
        {
            if (DateTime.UtcNow < _nextReloadUtc || _reloadInFlight)
                return;

            _reloadInFlight = true;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await RefreshAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Entitlement refresh failed");
            }
            finally
            {
                lock (_lock)
                    _reloadInFlight = false;
            }
        });
    }
}
