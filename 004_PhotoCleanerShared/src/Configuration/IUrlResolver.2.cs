namespace PhotoCleaner.Shared.Configuration
{
    /// <summary>
    /// Shared service for resolving URL templates with domain and subdomain substitutions
    /// </summary>
    public interface IUrlResolver
    {
        /// <summary>
        /// Resolves template placeholders in URL strings with case-insensitive substitution
        /// </summary>
        /// <param name="template">URL template containing placeholders</param>
        /// <returns>Resolved URL with all placeholders replaced</returns>
        string ResolveUrl(string template);

        /// <summary>
        /// Resolves template placeholders with additional substitution values
        /// </summary>
        /// <param name="template">URL template containing placeholders</param>
        /// <param name="additionalSubstitutions">Additional key-value pairs for substitution</param>
        /// <returns>Resolved URL with all placeholders replaced</returns>
        string ResolveUrl(string template, IDictionary<string, string>? additionalSubstitutions);

        /// <summary>
        /// Validates that all placeholders in a template can be resolved
        /// </summary>
        /// <param name="template">URL template to validate</param>
        /// <returns>Resolved URL with all placeholders replaced</returns>
        /// <exception cref="UrlResolutionException">Thrown when placeholders cannot be resolved</exception>
        string ResolveUrlStrict(string template);


        /// <summary>
        /// Same as the single-argument overload, with the additional values applied after the
        /// configured substitutions. Throws UrlResolutionException when any "{...}" remains, and a
        /// null dictionary behaves like the single-argument form.
        /// </summary>
        string ResolveUrlStrict(string template, IDictionary<string, string>? additionalSubstitutions);
    }
}
