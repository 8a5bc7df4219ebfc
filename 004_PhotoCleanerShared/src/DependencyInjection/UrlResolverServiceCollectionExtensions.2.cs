using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Shared.Configuration;

namespace PhotoCleaner.Shared.DependencyInjection;

/// <summary>
/// Service collection extension methods for URL resolution.
/// </summary>
public static class UrlResolverServiceCollectionExtensions
{
    /// <summary>
    /// Adds URL resolver services to the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddUrlResolver(this IServiceCollection services, IConfiguration configuration)
    {
        // The factory captures the configuration passed here rather than resolving IConfiguration
        // from the container, so the resolver always reads that instance.
        services.AddSingleton<IUrlResolver>(sp =>
        {
            // Resolved inside the factory, so a logger must be registered before the first
            // IUrlResolver request, not before this call.
            var logger = sp.GetRequiredService<ILogger<UrlResolver>>();
            return new UrlResolver(configuration, logger);
        });

        return services;
    }

    /// <summary>
    /// Adds URL resolver services with configuration binding support.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddUrlResolverWithOptions(this IServiceCollection services, IConfiguration configuration)
    {
        // Reuses the plain registration, so calling both methods registers IUrlResolver twice and
        // the later registration wins on a single resolve.
        services.AddUrlResolver(configuration);

        // Also register a configuration binder that resolves URLs
        services.AddSingleton(typeof(ResolvedUrlConfigurationBinder));

        return services;
    }
}
