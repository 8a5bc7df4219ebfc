/*
 * Holds a URL either as a template plus a resolver, resolved on every read, or as a finished
 * string returned as is. Because the struct is readonly, nothing is cached: Value, ToString,
 * Equals and GetHashCode each rerun the resolver. Equality compares resolved values, so a template
 * and a literal that resolve to the same text are equal. The implicit conversion from string uses
 * the one-argument constructor, so the string becomes both template and finished value and never
 * reaches a resolver. Only the two-argument constructor or FromTemplate yields a value that
 * resolves.
 */
using System;

namespace PhotoCleaner.Shared.Configuration
{
    /// <summary>
    /// Represents a URL that can be lazily resolved through the UrlResolver.
    /// Use this type for configuration properties that need URL resolution.
    /// </summary>
    public readonly struct ResolvedUrl : IEquatable<ResolvedUrl>
    {
        /// <summary>
        /// Null only for default(ResolvedUrl) or when the one-argument constructor got null;
        /// Template then reports an empty string.
        /// </summary>
        private readonly string? _urlTemplate;
        /// <summary>
        /// Set only by the one-argument constructor. A non-null value marks the URL as finished and
        /// makes IsResolved true.
        /// </summary>
        private readonly string? _resolvedValue;
        /// <summary>
        /// Null for finished values and for the default struct; the two-argument constructor
        /// rejects null.
        /// </summary>
        private readonly IUrlResolver? _resolver;

        /// <summary>
        /// Gets the resolved URL value. If no resolver is available, returns the template directly.
        /// </summary>
        public string Value => Resolve();

        /// <summary>
        /// Gets the original unresolved URL template.
        /// </summary>
        public string Template => _urlTemplate ?? string.Empty;

        /// <summary>
        /// Gets a value indicating whether this URL has been resolved.
        /// </summary>
        public bool IsResolved => _resolvedValue != null;

        /// <summary>
        /// Creates a new instance from a URL template with a resolver.
        /// </summary>
        /// <param name="template">The URL template containing placeholders.</param>
        /// <param name="resolver">The URL resolver to use.</param>
        public ResolvedUrl(string template, IUrlResolver resolver) =>
            (_urlTemplate, _resolver, _resolvedValue) = (
                template ?? throw new ArgumentNullException(nameof(template)),
                resolver ?? throw new ArgumentNullException(nameof(resolver)),
                null
            );

        /// <summary>
        /// Creates a new instance from an already resolved URL value.
        /// </summary>
        /// <param name="resolvedValue">The resolved URL value.</param>
        public ResolvedUrl(string resolvedValue) =>
            (_urlTemplate, _resolvedValue, _resolver) = (resolvedValue, resolvedValue, null);

        /// <summary>
        /// Implicitly converts a string to a ResolvedUrl.
        /// The string is treated as a URL template.
        /// </summary>
        /// <param name="template">The URL template.</param>
        public static implicit operator ResolvedUrl(string template) => new ResolvedUrl(template);

        /// <summary>
        /// Implicitly converts a ResolvedUrl to its resolved string value.
        /// </summary>
        /// <param name="resolvedUrl">The ResolvedUrl instance.</param>
        public static implicit operator string?(ResolvedUrl resolvedUrl) => resolvedUrl.Value;

        /// <summary>
        /// Creates a ResolvedUrl from a template.
        /// </summary>
        /// <param name="template">The URL template.</param>
        /// <param name="resolver">The URL resolver.</param>
        public static ResolvedUrl FromTemplate(string template, IUrlResolver resolver) =>
            new ResolvedUrl(template, resolver);

        /// <summary>
        /// Creates a ResolvedUrl from an already resolved value.
        /// </summary>
        /// <param name="resolvedValue">The resolved URL value.</param>
        public static ResolvedUrl FromResolved(string resolvedValue) =>
            new ResolvedUrl(resolvedValue);

        /// <summary>
        /// Resolves the URL template using the provided resolver.
        /// </summary>
        /// <returns>The resolved URL value.</returns>
        public string Resolve()
        {
            // Finished values skip the resolver entirely, so placeholders inside a string given to
            // FromResolved or converted implicitly are returned untouched.
            if (_resolvedValue != null)
                return _resolvedValue;

            // Calls the resolver on every read. With UrlResolver, this logs a warning on each read
            // of a template that still has unknown placeholders.
            if (_urlTemplate != null && _resolver != null)
                return _resolver.ResolveUrl(_urlTemplate);

            // Reached by default(ResolvedUrl) or by a one-argument instance built from null; both
            // resolve to an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Resolves the URL template strictly (throws UrlResolutionException if placeholders remain).
        /// </summary>
        /// <returns>The resolved URL value.</returns>
        public string ResolveStrict()
        {
            // Strict checking never applies to finished values, even if they contain braces.
            if (_resolvedValue != null)
                return _resolvedValue;

            // Throws UrlResolutionException from the resolver when placeholders remain, so Value
            // can succeed on the same instance where this call fails.
            if (_urlTemplate != null && _resolver != null)
                return _resolver.ResolveUrlStrict(_urlTemplate);

            return string.Empty;
        }

        /// <summary>
        /// Returns the resolved URL as a string.
        /// </summary>
        public override string ToString() => Value;

        /// <summary>
        /// Determines whether two ResolvedUrl instances are equal.
        /// </summary>
        public bool Equals(ResolvedUrl other) => Value == other.Value;

        /// <summary>
        /// Determines whether this instance and a specified object are the same.
        /// </summary>
        public override bool Equals(object? obj) => obj is ResolvedUrl other && Equals(other);

        /// <summary>
        /// Gets the hash code for this instance.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Determines whether two ResolvedUrl instances are equal.
        /// </summary>
        public static bool operator ==(ResolvedUrl left, ResolvedUrl right) => left.Equals(right);

        /// <summary>
        /// Determines whether two ResolvedUrl instances are not equal.
        /// </summary>
        public static bool operator !=(ResolvedUrl left, ResolvedUrl right) => !left.Equals(right);
    }
}
