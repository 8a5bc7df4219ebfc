using System.Collections.Generic;

namespace PhotoCleaner.Shared.Configuration;

/// <summary>
/// Service for resolving URL templates with placeholders into concrete URLs.
/// </summary>
public interface IUrlResolver
{
    /// <summary>
    /// Resolves a URL template by replacing all placeholders with configured values.
    /// </summary>
    /// <param name="template">The URL template containing placeholders like {CDN_DOMAIN}</param>
    /// <returns>The resolved URL with all placeholders replaced</returns>
    string ResolveUrl(string template);

    /// <summary>
    /// Resolves a URL template with additional custom substitutions.
    /// </summary>
    /// <param name="template">The URL template containing placeholders</param>
    /// <param name="additionalSubstitutions">Additional key-value pairs for substitution</param>
    /// <returns>The resolved URL with all placeholders replaced</returns>
    string ResolveUrl(string template, IDictionary<string, string>? additionalSubstitutions);

    /// <summary>
    /// Resolves a URL template with strict validation - throws exception if unresolved placeholders remain.
    /// </summary>
    /// <param name="template">The URL template containing placeholders</param>
    /// <returns>The resolved URL with all placeholders replaced</returns>
    /// <exception cref="UrlResolutionException">Thrown when unresolved placeholders remain after substitution</exception>
    string ResolveUrlStrict(string template);

    /// <summary>
    /// Resolves a URL template with additional custom substitutions and strict validation.
    /// </summary>
    /// <param name="template">The URL template containing placeholders</param>
    /// <param name="additionalSubstitutions">Additional key-value pairs for substitution</param>
    /// <returns>The resolved URL with all placeholders replaced</returns>
    /// <exception cref="UrlResolutionException">Thrown when unresolved placeholders remain after substitution</exception>
    string ResolveUrlStrict(string template, IDictionary<string, string>? additionalSubstitutions);
}
