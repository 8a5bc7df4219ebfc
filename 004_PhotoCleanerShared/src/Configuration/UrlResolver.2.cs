using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PhotoCleaner.Shared.Configuration;

public class UrlResolver : IUrlResolver
{
    /// <summary>
    /// Substitutions are read from this configuration once and cached, so later configuration
    /// changes are not seen.
    /// </summary>
    private IConfiguration _configuration;
    private ILogger<UrlResolver> _logger;
    private readonly Dictionary<string, string> _domainSubstitutions;
    private readonly object _lock = new();

    public UrlResolver(IConfiguration configuration, ILogger<UrlResolver> logger)
    {
        _configuration = configuration;
        _logger = logger;
        _domainSubstitutions = new Dictionary<string, string>();
    }

    private void InitializeSubstitutions()
    {
        lock (_lock)
        {
            // An empty dictionary means "not loaded yet". When configuration yields no usable
            // entries, the load is retried on every call.
            if (_domainSubstitutions.Any()) return;

            // Load dynamic subdomain substitutions from configuration using GetChildren
            var subdomainSection = _configuration.GetSection("Subdomains");
            var subdomains = subdomainSection.GetChildren().ToList();
            
            if (subdomains.Any())
            {
                foreach (var subdomain in subdomains)
                {
                    // Keys are upper-cased, and the replace below ignores case, so "{api_domain}"
                    // and "{API_DOMAIN}" both match.
                    var key = subdomain.Key.ToUpperInvariant();
                    var value = subdomain.Value;
                    // Empty or section-valued children are skipped rather than replaced with an
                    // empty string.
                    if (!string.IsNullOrEmpty(value))
                    {
                        _domainSubstitutions[key] = value;
                    }
                }
            }
            else
            {
                // Fallback to legacy DomainName configuration
                var domainName = _configuration["DomainName"];
                if (!string.IsNullOrEmpty(domainName))
                {
                    _domainSubstitutions["DOMAIN"] = domainName;
                    _domainSubstitutions["API_DOMAIN"] = $"api.{domainName}";
                    _domainSubstitutions["WWW_DOMAIN"] = $"www.{domainName}";
                    _domainSubstitutions["CDN_DOMAIN"] = $"cdn.{domainName}";
                    _domainSubstitutions["GET_DOMAIN"] = $"get.{domainName}";
                }
            }

            _logger.LogDebug("Domain substitutions initialized: {Substitutions}", 
                string.Join(", ", _domainSubstitutions.Select(kvp => $"{kvp.Key}={kvp.Value}")));
        }
    }

    /// <summary>
    /// Resolves template placeholders in URL strings with case-insensitive substitution
    /// </summary>
    /// <param name="template">URL template containing placeholders</param>
    /// <returns>Resolved URL with all placeholders replaced</returns>
    public string ResolveUrl(string template)
    {
        return ResolveUrl(template, null);
    }

    /// <summary>
    /// Resolves template placeholders with additional substitution values
    /// </summary>
    /// <param name="template">URL template containing placeholders</param>
    /// <param name="additionalSubstitutions">Additional key-value pairs for substitution</param>
    /// <returns>Resolved URL with all placeholders replaced</returns>
    public string ResolveUrl(string template, IDictionary<string, string>? additionalSubstitutions)
    {
        if (string.IsNullOrEmpty(template))
        {
            // Null or empty is returned as given, without loading substitutions.
            return template;
        }

        InitializeSubstitutions();

        var resolvedUrl = template;

        // Apply dynamic subdomain substitutions first
        foreach (var substitution in _domainSubstitutions)
        {
            // Dictionary order decides the result when one value contains another placeholder. A
            // later key can expand text inserted by an earlier one, but not the reverse.
            resolvedUrl = resolvedUrl.Replace($"{{{substitution.Key}}}", substitution.Value, StringComparison.OrdinalIgnoreCase);
        }

        // Apply additional substitutions if provided
        if (additionalSubstitutions != null)
        {
            foreach (var substitution in additionalSubstitutions)
            {
                // Applied after the configured keys, so additional entries fill only the
                // placeholders those keys left unmatched.
                resolvedUrl = resolvedUrl.Replace($"{{{substitution.Key}}}", substitution.Value, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Log any remaining unresolved placeholders
        var unresolvedMatches = System.Text.RegularExpressions.Regex.Matches(resolvedUrl, @"\{[^}]+\}");
        if (unresolvedMatches.Any())
        {
            var unresolved = unresolvedMatches.Select(m => m.Value).ToArray();
            var warningMessage = $"Unresolved placeholders in URL template '{template}': {string.Join(", ", unresolved)}";
            // Unresolved text is only logged here. Callers that must fail use ResolveUrlStrict.
            _logger.LogWarning(warningMessage);
        }

        return resolvedUrl;
    }

    /// <summary>
    /// Validates that all placeholders in a template can be resolved
    /// </summary>
    /// <param name="template">URL template to validate</param>
    /// <returns>Resolved URL with all placeholders replaced</returns>
    /// <exception cref="UrlResolutionException">Thrown when placeholders cannot be resolved</exception>
    public string ResolveUrlStrict(string template)
    {
        return ResolveUrlStrict(template, null);
    }

    /// <summary>
    /// Validates that all placeholders in a template can be resolved with additional substitutions
    /// </summary>
    /// <param name="template">URL template to validate</param>
    /// <param name="additionalSubstitutions">Additional key-value pairs for substitution</param>
    /// <returns>Resolved URL with all placeholders replaced</returns>
    /// <exception cref="UrlResolutionException">Thrown when placeholders cannot be resolved</exception>
    public string ResolveUrlStrict(string template, IDictionary<string, string>? additionalSubstitutions)
    {
        var resolved = ResolveUrl(template, additionalSubstitutions);
        var unresolved = System.Text.RegularExpressions.Regex.Matches(resolved, @"\{[^}]+\}")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Value)
            .ToArray();
        
        if (unresolved.Any())
        {
            // The listed placeholders keep their braces, unlike ClientUrlResolver, which lists
            // bare names.
            throw new UrlResolutionException(
                $"Unresolved placeholders in URL template '{template}': {string.Join(", ", unresolved)}",
                template,
                unresolved);
        }
        
        return resolved;
    }
}
