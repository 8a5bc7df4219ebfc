/*
 * Registers the app-side services that App.ConfigureServices does not register itself: clipboard,
 * online messages and the app's own messages, updates, the URI launcher and the share card.
 */
using Microsoft.Extensions.DependencyInjection;
using PhotoCleaner.Avalonia.Interfaces;
using PhotoCleaner.Avalonia.Options;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAvaloniaAppServices(this IServiceCollection services)
    {
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IMessagesApiService, MessagesApiService>();
        services.AddSingleton<ILocalMessagesService, LocalMessagesService>();
        services.AddOptions<VelopackUpdateOptions>();
        services.AddSingleton<IVelopackUpdateService, VelopackUpdateService>();
        services.AddSingleton<IUriLauncher, UriLauncher>();
        services.AddSingleton<IShareQrImageService, ShareQrImageService>();
        return services;
    }
}
