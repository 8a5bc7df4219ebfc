/*
 * Replaces {KEY} placeholders in URL templates with values from a dictionary given at
 * construction, with no configuration object involved. Each ResolveUrl overload applies the
 * configured values first, then any caller-supplied ones, then fills a leftover {DOMAIN} from
 * WWW_DOMAIN. The ResolveUrlStrict overloads run the matching ResolveUrl and throw
 * UrlResolutionException listing every {name} still present. Matching is case-sensitive, so
 * {api_domain} is not filled by a key API_DOMAIN.
 */
using Microsoft.Extensions.Logging;

namespace PhotoCleaner.Shared.Configuration;

/// <summary>
/// Client-side URL resolver for Blazor WebAssembly application
/// </summary>
public class ClientUrlResolver : IUrlResolver
{
    /// <summary>
    /// Held by reference, not copied, so entries the caller adds or changes later affect later
    /// resolutions; keys are stored without braces.
    /// </summary>
    private readonly Dictionary<string, string> _subdomains;
    private readonly ILogger<ClientUrlResolver>? _logger;

    public ClientUrlResolver(Dictionary<string, string> subdomains, ILogger<ClientUrlResolver>? logger = null)
    {
        // A null dictionary becomes empty, so the loops below run zero times instead of throwing.
        _subdomains = subdomains ?? new Dictionary<string, string>();
        _logger = logger;
    }

    public string ResolveUrl(string urlTemplate)
    {
        // Null and empty templates both give an empty string, never null.
        if (string.IsNullOrEmpty(urlTemplate))
            return string.Empty;

        var result = urlTemplate;

        // Replace all configured subdomains
        foreach (var subdomain in _subdomains)
        {
            result = result.Replace($"{{{subdomain.Key}}}", subdomain.Value);
        }

        // Also handle {DOMAIN} placeholder for backward compatibility
        if (result.Contains("{DOMAIN}") && _subdomains.TryGetValue("WWW_DOMAIN", out var wwwDomain))
        {
            result = result.Replace("{DOMAIN}", wwwDomain);
        }

        _logger?.LogDebug("Resolved URL from {Template} to {Result}", urlTemplate, result);
        return result;
    }

    public string ResolveUrl(string urlTemplate, IDictionary<string, string> additionalSubstitutions)
    {
        if (string.IsNullOrEmpty(urlTemplate))
            return string.Empty;

        var result = urlTemplate;

        // Replace configured subdomains
        foreach (var subdomain in _subdomains)
        {
            result = result.Replace($"{{{subdomain.Key}}}", subdomain.Value);
        }

        // Apply additional substitutions
        if (additionalSubstitutions != null)
        {
            // Applied after the configured values, so an extra entry cannot override a configured
            // key whose placeholder is already gone, but it can fill a placeholder that a
            // configured value brought in.
            foreach (var substitution in additionalSubstitutions)
            {
                result = result.Replace($"{{{substitution.Key}}}", substitution.Value);
            }
        }

        // Handle {DOMAIN} fallback
        if (result.Contains("{DOMAIN}") && _subdomains.TryGetValue("WWW_DOMAIN", out var wwwDomain))
        {
            result = result.Replace("{DOMAIN}", wwwDomain);
        }

        _logger?.LogDebug("Resolved URL from {Template} to {Result}", urlTemplate, result);
        return result;
    }

    public string ResolveUrlStrict(string urlTemplate)
    {
        var resolved = ResolveUrl(urlTemplate);
        var unresolved = System.Text.RegularExpressions.Regex.Matches(resolved, @"\{([^}]+)\}")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Groups[1].Value)
            .ToList();
        
        if (unresolved.Any())
        {
            throw new UrlResolutionException(
                $"Unresolved placeholders in URL template: {urlTemplate}",
                urlTemplate,
                unresolved.ToArray());
        }
        
        return resolved;
    }

    public string ResolveUrlStrict(string urlTemplate, IDictionary<string, string> additionalSubstitutions)
    {
        var resolved = ResolveUrl(urlTemplate, additionalSubstitutions);
        var unresolved = System.Text.RegularExpressions.Regex.Matches(resolved, @"\{([^}]+)\}")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Groups[1].Value)
            .ToList();
        
        if (unresolved.Any())
        {
            throw new UrlResolutionException(
                $"Unresolved placeholders in URL template: {urlTemplate}",
                urlTemplate,
                unresolved.ToArray());
        }
        
        return resolved;
    }
}
