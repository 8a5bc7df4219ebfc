using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;



namespace PhotoCleaner.Shared.Configuration;

/// <summary>
/// Service for resolving URL templates with placeholders into concrete URLs.
/// </summary>
public class UrlResolver : IUrlResolver
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<UrlResolver> _logger;
    private readonly Dictionary<string, string> _domainSubstitutions;
    /// <summary>
    /// Guards the one-time filling of the substitution table.
    /// </summary>
    private readonly object _lock = new();

    public UrlResolver(IConfiguration configuration, ILogger<UrlResolver> logger)
    {
        _configuration = configuration;
        _logger = logger;
        _domainSubstitutions = new();
    }

    private void InitializeSubstitutions()
    {
        // An empty table counts as not yet built, so when configuration supplies nothing, it is
        // read again on every call. Once any entry exists, the table is never rebuilt, even after
        // a configuration reload.
        lock (_lock)
        {
            // Check if already initialized
            if (_domainSubstitutions.Any())
                return;

            // Build substitution dictionary from Subdomains configuration
            var subdomainsSection = _configuration.GetSection("Subdomains");
            var subdomainChildren = subdomainsSection.GetChildren().ToList();
            
            // Subdomains wins outright: if it has any children, DomainName is not consulted, even
            // for keys Subdomains lacks.
            if (subdomainChildren.Any())
            {
                // Use Subdomains configuration (preferred)
                foreach (var child in subdomainChildren)
                {
                    var key = child.Key.ToUpperInvariant();
                    var value = child.Value;
                    
                    // Empty values are skipped, so their placeholders stay in the result and make
                    // the strict overloads throw.
                    if (!string.IsNullOrEmpty(value))
                    {
                        _domainSubstitutions[key] = value;
                    }
                }
            }
            else
            {
                // Fallback to DomainName-based substitution for backward compatibility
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
            
            _logger.LogDebug("Domain substitutions initialized: {Substitutions}", string.Join(", ", _domainSubstitutions.Select(kvp => $"{kvp.Key}={kvp.Value}")));
        }
    }

    /// <summary>
    /// Resolves a URL template by replacing all placeholders with configured values.
    /// </summary>
    public string ResolveUrl(string template)
    {
        return ResolveUrl(template, null);
    }

    /// <summary>
    /// Resolves a URL template with additional custom substitutions.
    /// </summary>
    public string ResolveUrl(string template, IDictionary<string, string>? additionalSubstitutions)
    {
        if (string.IsNullOrEmpty(template))
        {
            // Null and empty templates come back as given, so null stays null, and the table is
            // not built.
            return template;
        }

        // Initialize system substitutions
        InitializeSubstitutions();

        var resolved = template;

        // Apply system substitutions
        foreach (var kvp in _domainSubstitutions)
        {
            resolved = resolved.Replace($"{{{kvp.Key}}}", kvp.Value, StringComparison.OrdinalIgnoreCase);
        }

        // Apply additional substitutions if provided
        if (additionalSubstitutions != null)
        {
            // Extras run after the table, so they cannot override a key the table already filled;
            // they only fill what remains.
            foreach (var kvp in additionalSubstitutions)
            {
                resolved = resolved.Replace($"{{{kvp.Key}}}", kvp.Value, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Log warning if there are still unresolved placeholders
        var remainingPlaceholders = Regex.Matches(resolved, @"\{[^}]+\}");
        // Leftovers only produce a warning; the partly resolved string is still returned.
        if (remainingPlaceholders.Any())
        {
            var placeholders = remainingPlaceholders.Select(m => m.Value).ToArray();
            var warningMessage = $"Unresolved placeholders in URL template '{template}': {string.Join(", ", placeholders)}";
            _logger.LogWarning(warningMessage);
        }

        return resolved;
    }

    /// <summary>
    /// Resolves a URL template with strict validation - throws exception if unresolved placeholders remain.
    /// </summary>
    public string ResolveUrlStrict(string template)
    {
        return ResolveUrlStrict(template, null);
    }

    /// <summary>
    /// Resolves a URL template with additional custom substitutions and strict validation.
    /// </summary>
    public string ResolveUrlStrict(string template, IDictionary<string, string>? additionalSubstitutions)
    {
        // The lenient call already logs a warning for any leftovers, so a strict failure is logged
        // once before the exception is thrown.
        var resolved = ResolveUrl(template, additionalSubstitutions);

        // Check for unresolved placeholders
        var remainingPlaceholders = Regex.Matches(resolved, @"\{[^}]+\}");
        if (remainingPlaceholders.Any())
        {
            var placeholders = remainingPlaceholders.Select(m => m.Value).ToArray();
            var errorMessage = $"Unresolved placeholders in URL template '{template}': {string.Join(", ", placeholders)}";
            throw new UrlResolutionException(errorMessage, template, placeholders);
        }

        return resolved;
    }
}
