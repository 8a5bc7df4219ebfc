using System;

namespace PhotoCleaner.Shared.Configuration;

/// <summary>
/// Exception thrown when URL placeholder resolution fails.
/// </summary>
public class UrlResolutionException : Exception
{
    /// <summary>
    /// Gets the URL template that failed to resolve.
    /// </summary>
    public string? UrlTemplate { get; }

    /// <summary>
    /// Gets the list of placeholders that could not be resolved.
    /// </summary>
    public string[]? UnresolvedPlaceholders { get; }

    /// <summary>
    /// Initializes a new instance of the UrlResolutionException class.
    /// </summary>
    public UrlResolutionException() : base() { }

    /// <summary>
    /// Initializes a new instance of the UrlResolutionException class with a specified error message.
    /// </summary>
    /// <param name="message">The error message</param>
    public UrlResolutionException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the UrlResolutionException class with a specified error message
    /// and the URL template that failed to resolve.
    /// </summary>
    /// <param name="message">The error message</param>
    /// <param name="urlTemplate">The URL template that failed to resolve</param>
    public UrlResolutionException(string message, string urlTemplate) : base(message)
    {
        // UnresolvedPlaceholders stays null here, as it does for every constructor except the
        // three-argument one. Callers must check it for null before reading it.
        UrlTemplate = urlTemplate;
    }

    /// <summary>
    /// Initializes a new instance of the UrlResolutionException class with a specified error message,
    /// the URL template, and the list of unresolved placeholders.
    /// </summary>
    /// <param name="message">The error message</param>
    /// <param name="urlTemplate">The URL template that failed to resolve</param>
    /// <param name="unresolvedPlaceholders">The placeholders that could not be resolved</param>
    public UrlResolutionException(string message, string urlTemplate, string[] unresolvedPlaceholders) : base(message)
    {
        // Neither argument is checked for null, so both properties can still be null despite the
        // parameter types.
        UrlTemplate = urlTemplate;
        // The array is kept by reference, not copied, so later changes by the caller show through
        // this property.
        UnresolvedPlaceholders = unresolvedPlaceholders;
    }

    /// <summary>
    /// Initializes a new instance of the UrlResolutionException class with a specified error message
    /// and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">The error message</param>
    /// <param name="innerException">The exception that is the cause of the current exception</param>
    public UrlResolutionException(string message, Exception innerException) : base(message, innerException) { }
}
