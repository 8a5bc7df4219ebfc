using System;

namespace PhotoCleaner.Shared.Configuration;

/// <summary>
/// Represents a URL that may contain unresolved placeholders.
/// Provides lazy resolution and type safety for URL handling.
/// </summary>
public readonly struct ResolvedUrl : IEquatable<ResolvedUrl>
{
    /// <summary>
    /// Every field is null in default(ResolvedUrl); Resolve and ResolveStrict then return an empty
    /// string, Template is empty and IsResolved is false.
    /// </summary>
    private readonly string? _template;
    private readonly string? _resolvedValue;
    private readonly IUrlResolver? _resolver;

    /// <summary>
    /// Gets the resolved URL value. This will attempt resolution if not already done.
    /// </summary>
    public string Value => Resolve();

    /// <summary>
    /// Gets the original template (empty if none was set).
    /// </summary>
    public string Template => _template ?? string.Empty;

    /// <summary>
    /// Gets whether this URL was created from an already resolved value.
    /// </summary>
    public bool IsResolved => _resolvedValue != null;

    /// <summary>
    /// Creates a new ResolvedUrl from a template that needs resolution.
    /// </summary>
    /// <param name="template">The URL template that may contain placeholders</param>
    /// <param name="resolver">The resolver to use for processing placeholders</param>
    public ResolvedUrl(string template, IUrlResolver resolver)
    {
        // Both arguments are required, so an instance built from a template always has a resolver
        // to call.
        _template = template ?? throw new ArgumentNullException(nameof(template));
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _resolvedValue = null;
    }

    /// <summary>
    /// Creates a new ResolvedUrl from an already resolved URL.
    /// </summary>
    /// <param name="resolvedValue">The already resolved URL value</param>
    public ResolvedUrl(string resolvedValue)
    {
        // There is no null check here. A null argument leaves the instance equivalent to default,
        // with an empty Value and Template.
        _template = resolvedValue;
        _resolvedValue = resolvedValue;
        _resolver = null;
    }

    /// <summary>
    /// Implicit conversion from string to ResolvedUrl for backward compatibility.
    /// </summary>
    /// <param name="template">The URL template</param>
    public static implicit operator ResolvedUrl(string template)
    {
        // The string is taken as a finished address, not a template. Any placeholders in it stay
        // as written and never reach a resolver.
        return new ResolvedUrl(template);
    }

    /// <summary>
    /// Implicit conversion from ResolvedUrl to string.
    /// </summary>
    /// <param name="resolvedUrl">The ResolvedUrl to convert</param>
    public static implicit operator string(ResolvedUrl resolvedUrl)
    {
        return resolvedUrl.Value;
    }

    /// <summary>
    /// Creates a ResolvedUrl from a template string that may contain placeholders.
    /// </summary>
    /// <param name="template">The URL template (may contain &lt;&lt;placeholder&gt;&gt; syntax)</param>
    /// <param name="resolver">The resolver to use for processing placeholders</param>
    /// <returns>A ResolvedUrl that can lazily resolve the URL</returns>
    public static ResolvedUrl FromTemplate(string template, IUrlResolver resolver)
    {
        return new ResolvedUrl(template, resolver);
    }

    /// <summary>
    /// Creates a ResolvedUrl from an already resolved URL string.
    /// </summary>
    /// <param name="resolvedValue">The already resolved URL</param>
    /// <returns>A ResolvedUrl wrapper around the resolved value</returns>
    public static ResolvedUrl FromResolved(string resolvedValue)
    {
        return new ResolvedUrl(resolvedValue);
    }

    /// <summary>
    /// Resolves the URL template, processing all placeholders.
    /// </summary>
    /// <returns>The resolved URL string</returns>
    public string Resolve()
    {
        // A finished value is returned as is, so even the strict path never inspects it for
        // placeholders.
        if (_resolvedValue != null)
        {
            return _resolvedValue;
        }

        if (_template != null && _resolver != null)
        {
            // Nothing is cached, since a readonly struct cannot store the result. Every read of
            // Value, ToString, Equals or GetHashCode calls the resolver again.
            return _resolver.ResolveUrl(_template);
        }

        // Reached only for a default instance or one built from a null string.
        return string.Empty;
    }

    /// <summary>
    /// Resolves the URL template with strict validation, throwing if any placeholders cannot be resolved.
    /// </summary>
    /// <returns>The fully resolved URL string</returns>
    /// <exception cref="UrlResolutionException">Thrown when the template contains unresolvable placeholders</exception>
    public string ResolveStrict()
    {
        if (_resolvedValue != null)
        {
            return _resolvedValue;
        }

        if (_template != null && _resolver != null)
        {
            // Unlike Resolve, this uses the resolver's strict method, which is expected to throw
            // UrlResolutionException for placeholders it cannot fill.
            return _resolver.ResolveUrlStrict(_template);
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the resolved URL as a string.
    /// </summary>
    public override string ToString() => Value;

    /// <summary>
    /// Determines equality based on the resolved value.
    /// </summary>
    public bool Equals(ResolvedUrl other) => Value == other.Value;

    /// <summary>
    /// Determines equality with an object.
    /// </summary>
    public override bool Equals(object? obj) => obj is ResolvedUrl other && Equals(other);

    /// <summary>
    /// Returns the hash code of the resolved value.
    /// </summary>
    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    /// Equality operator.
    /// </summary>
    public static bool operator ==(ResolvedUrl left, ResolvedUrl right) => left.Equals(right);

    /// <summary>
    /// Inequality operator.
    /// </summary>
    public static bool operator !=(ResolvedUrl left, ResolvedUrl right) => !left.Equals(right);
}
