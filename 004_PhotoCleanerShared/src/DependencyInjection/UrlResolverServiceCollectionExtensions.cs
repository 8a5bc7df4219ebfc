/*
 * Registers a singleton IUrlResolver backed by UrlResolver and hands it the whole configuration;
 * one entry point also registers the resolved-URL binder type. Unlike the client variant, nothing
 * is read at registration or construction: the resolver reads its Subdomains section, or the
 * DomainName fallback, on its first resolve call.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Shared.Configuration;

namespace PhotoCleaner.Shared.DependencyInjection;

/// <summary>
/// Extension methods for configuring URL resolution services in the dependency injection container.
/// </summary>
public static class UrlResolverServiceCollectionExtensions
{
    /// <summary>
    /// Registers URL resolution services using existing IConfiguration.
    /// This configures the <see cref="UrlResolver"/> with domain substitution support.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration containing Domains:* sections.</param>
    /// <returns>The service collection for method chaining.</returns>
    public static IServiceCollection AddUrlResolver(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IUrlResolver>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<UrlResolver>>();
            
            // The same configuration object is kept, so the substitutions used depend on its
            // contents when the first URL is resolved, not when this factory runs.
            return new UrlResolver(configuration, logger);
        });

        return services;
    }

    /// <summary>
    /// Registers URL resolution services with additional configuration section support.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration section containing Domains:* sections.</param>
    /// <returns>The service collection for method chaining.</returns>
    /// <remarks>
    /// This is an alternative to <see cref="AddUrlResolver(IServiceCollection, IConfiguration)"/>
    /// that also registers the resolved URL configuration binder.
    /// </remarks>
    public static IServiceCollection AddUrlResolverWithOptions(this IServiceCollection services, IConfiguration configuration)
    {
        // Chains to AddUrlResolver so both entry points register the resolver the same way.
        services.AddUrlResolver(configuration);
        
        // Register the resolved URL configuration binder
        services.AddSingleton(typeof(ResolvedUrlConfigurationBinder));
        
        return services;
    }
}
