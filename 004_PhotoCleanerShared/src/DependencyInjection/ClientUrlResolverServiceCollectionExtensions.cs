/*
 * Registers a singleton IUrlResolver backed by ClientUrlResolver, filled from the immediate
 * children of a Subdomains section, and can also register the resolved-URL binder type. The
 * factory runs when the resolver is first requested. The section is read once at that point, and
 * later configuration changes are not seen by that instance.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Shared.Configuration;

namespace PhotoCleaner.Shared.DependencyInjection;

/// <summary>
/// Extension methods for configuring client-specific URL resolution services in the dependency injection container.
/// </summary>
public static class ClientUrlResolverServiceCollectionExtensions
{
    /// <summary>
    /// Registers client-side URL resolution services using subdomain configuration.
    /// This configures the <see cref="ClientUrlResolver"/> with subdomain-only mappings.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration section containing the Subdomains configuration.</param>
    /// <returns>The service collection for method chaining.</returns>
    public static IServiceCollection AddClientUrlResolver(this IServiceCollection services, IConfiguration configuration)
    {
        // If AddUrlResolver is also called, the container keeps both registrations, and a single
        // IUrlResolver request returns the one added last.
        services.AddSingleton<IUrlResolver>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<ClientUrlResolver>>();
            
            // Build dictionary from configuration
            var subdomainDict = new Dictionary<string, string>();
            var subdomainSection = configuration.GetSection("Subdomains");
            foreach (var section in subdomainSection.GetChildren())
            {
                // Keys keep their configured case, and ClientUrlResolver matches placeholders
                // case-sensitively, so a key Api_Domain fills only {Api_Domain}. A child with no
                // value maps to an empty string, so it erases its placeholder instead of leaving
                // it for the strict check.
                subdomainDict[section.Key] = section.Value ?? string.Empty;
            }
            
            return new ClientUrlResolver(subdomainDict, logger);
        });

        return services;
    }

    /// <summary>
    /// Registers client-side URL resolution services and the resolved URL configuration binder.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration section containing the Subdomains configuration.</param>
    /// <returns>The service collection for method chaining.</returns>
    public static IServiceCollection AddClientUrlResolverWithOptions(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddClientUrlResolver(configuration);
        
        // Register the resolved URL configuration binder
        services.AddSingleton(typeof(ResolvedUrlConfigurationBinder));
        
        return services;
    }
}
