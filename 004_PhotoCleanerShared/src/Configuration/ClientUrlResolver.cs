/*
 * Fills placeholders in URL templates from a fixed dictionary of subdomain values passed in at
 * construction, then maps any leftover {DOMAIN} onto the WWW_DOMAIN value. The lenient overloads
 * return whatever remains. The strict ones run the lenient path first and throw if any brace
 * placeholder survives. Matching is ordinal and case-sensitive, so placeholder names must match
 * the dictionary keys exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace PhotoCleaner.Shared.Configuration;

/// <summary>
/// Client-side URL resolver that resolves subdomain-only URLs.
/// Unlike the main <see cref="UrlResolver"/>, this resolver only uses the configured subdomain substitutions,
/// such as {API_DOMAIN}, {CDN_DOMAIN}, {GET_DOMAIN}, {WWW_DOMAIN}.
/// </summary>
public class ClientUrlResolver : IUrlResolver
{
    /// <summary>
    /// Never null after construction. A null argument becomes an empty dictionary, and then only
    /// additional substitutions can fill anything.
    /// </summary>
    private readonly Dictionary<string, string> _subdomains;
    private readonly ILogger<ClientUrlResolver>? _logger;

    public ClientUrlResolver(Dictionary<string, string>? subdomains, ILogger<ClientUrlResolver>? logger = null)
    {
        _subdomains = subdomains ?? new Dictionary<string, string>();
        _logger = logger;
    }

    /// <summary>
    /// Resolves a URL template by replacing subdomain placeholders only.
    /// </summary>
    /// <param name="urlTemplate">The URL template with optional subdomain placeholders</param>
    /// <returns>The resolved URL with subdomain placeholders replaced</returns>
    public string ResolveUrl(string urlTemplate)
    {
        // Null and empty templates both return an empty string without logging.
        if (string.IsNullOrEmpty(urlTemplate))
        {
            return string.Empty;
        }

        var result = urlTemplate;

        // Replace each subdomain placeholder with its configured value
        foreach (var (key, value) in _subdomains)
        {
            result = result.Replace($"{{{key}}}", value);
        }

        // Also replace {DOMAIN} alias with WWW_DOMAIN as a convenient shortcut
        if (result.Contains("{DOMAIN}") && _subdomains.TryGetValue("WWW_DOMAIN", out var wwwDomain))
        {
            result = result.Replace("{DOMAIN}", wwwDomain);
        }

        _logger?.LogDebug("Resolved URL from {Template} to {Result}", urlTemplate, result);
        return result;
    }

    /// <summary>
    /// Resolves a URL template with additional placeholder substitutions.
    /// </summary>
    /// <param name="urlTemplate">The URL template with optional subdomain placeholders</param>
    /// <param name="additionalSubstitutions">Additional key-value pairs to substitute (e.g., {SERVER})</param>
    /// <returns>The resolved URL with all placeholders replaced</returns>
    public string ResolveUrl(string urlTemplate, IDictionary<string, string>? additionalSubstitutions)
    {
        if (string.IsNullOrEmpty(urlTemplate))
        {
            return string.Empty;
        }

        var result = urlTemplate;

        // First apply domain substitutions
        foreach (var (key, value) in _subdomains)
        {
            result = result.Replace($"{{{key}}}", value);
        }

        // Then apply additional substitutions (e.g., {SERVER} mapping)
        if (additionalSubstitutions != null)
        {
            // Applied after the subdomain values, so an additional key equal to a subdomain key
            // finds no placeholder left and cannot override it. An additional value containing
            // {DOMAIN} is still aliased by the step below.
            foreach (var (key, value) in additionalSubstitutions)
            {
                result = result.Replace($"{{{key}}}", value);
            }
        }

        // Also replace {DOMAIN} alias with WWW_DOMAIN as a convenient shortcut
        if (result.Contains("{DOMAIN}") && _subdomains.TryGetValue("WWW_DOMAIN", out var wwwDomain))
        {
            result = result.Replace("{DOMAIN}", wwwDomain);
        }

        _logger?.LogDebug("Resolved URL from {Template} to {Result}", urlTemplate, result);
        return result;
    }

    /// <summary>
    /// Resolves a URL and throws if unresolved placeholders remain.
    /// </summary>
    public string ResolveUrlStrict(string urlTemplate)
    {
        var resolved = ResolveUrl(urlTemplate);
        
        // Captures the name inside each remaining pair of braces, without the braces, so a
        // leftover {CODE} is reported as CODE; empty braces {} are not matched. An empty template
        // resolves to an empty string and passes.
        var unresolved = System.Text.RegularExpressions.Regex.Matches(resolved, @"\{([^}]+)\}")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Groups[1].Value)
            .ToList();
            
        if (unresolved.Any())
        {
            // The message carries the original template, not the partly resolved URL.
            throw new UrlResolutionException("Unresolved placeholders in URL template: " + urlTemplate, urlTemplate, unresolved.ToArray());
        }
        
        return resolved;
    }

    /// <summary>
    /// Resolves a URL with additional substitutions and throws if unresolved placeholders remain.
    /// </summary>
    public string ResolveUrlStrict(string urlTemplate, IDictionary<string, string>? additionalSubstitutions)
    {
        // Same check as the single-argument overload, run after both dictionaries have been
        // applied.
        var resolved = ResolveUrl(urlTemplate, additionalSubstitutions);
        
        var unresolved = System.Text.RegularExpressions.Regex.Matches(resolved, @"\{([^}]+)\}")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Groups[1].Value)
            .ToList();
            
        if (unresolved.Any())
        {
            throw new UrlResolutionException("Unresolved placeholders in URL template: " + urlTemplate, urlTemplate, unresolved.ToArray());
        }
        
        return resolved;
    }
}
