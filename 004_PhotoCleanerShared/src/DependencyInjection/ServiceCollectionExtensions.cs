/*
 * Adds the shared attestation and social-share services as singletons, so every consumer gets one
 * instance of each for the container's life, and returns the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using PhotoCleaner.Shared.Configuration;
using PhotoCleaner.Shared.Security;
using PhotoCleaner.Shared.Services;

namespace PhotoCleaner.Shared.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddPhotoCleanerSharedServices(this IServiceCollection services)
    {
        services.AddSingleton<IAppAttestationService, AppAttestationService>();
        services.AddSingleton<ISocialShareUrlGenerator, SocialShareUrlGenerator>();

        return services;
    }
}
