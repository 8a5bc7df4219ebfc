/*
 * Carries the template that failed and, when known, the placeholders still in it after
 * substitution.
 */
using System;

namespace PhotoCleaner.Shared.Configuration;

/// <summary>
/// Exception thrown when URL template resolution fails or leaves unresolved placeholders.
/// </summary>
public class UrlResolutionException : Exception
{
    public string? UrlTemplate { get; }
    /// <summary>
    /// UrlResolver lists entries with their braces, such as {CODE}, while ClientUrlResolver lists
    /// bare names such as CODE. This property and UrlTemplate stay null when the shorter
    /// constructors are used.
    /// </summary>
    public string[]? UnresolvedPlaceholders { get; }

    public UrlResolutionException()
    {
    }

    public UrlResolutionException(string message)
        : base(message)
    {
    }

    public UrlResolutionException(string message, string urlTemplate)
        : base(message)
    {
        UrlTemplate = urlTemplate;
    }

    public UrlResolutionException(string message, string urlTemplate, string[] unresolvedPlaceholders)
        : base(message)
    {
        UrlTemplate = urlTemplate;
        UnresolvedPlaceholders = unresolvedPlaceholders;
    }

    public UrlResolutionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
