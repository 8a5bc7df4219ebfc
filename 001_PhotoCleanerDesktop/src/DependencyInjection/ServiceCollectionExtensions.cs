/*
 * Wires the shared desktop services into a host's container as singletons, so every consumer
 * resolved from one provider shares the same instance and its state. The device registry is also
 * exposed as IPairedDeviceCounter by resolving the registry itself rather than creating a second
 * object, so counts and registry data come from one place.
 */
using Microsoft.Extensions.DependencyInjection;
using PhotoCleaner.Desktop.Security;
using PhotoCleaner.Desktop.Services;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoCleaner.Desktop.DependencyInjection;

/// <summary>
/// Registers the singleton services shared by the desktop hosts.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers every service in this library as a singleton.
    /// </summary>
    public static IServiceCollection AddDesktopCommonServices(this IServiceCollection services)
    {
        services.AddSingleton<IMobileSessionTokenService, MobileSessionTokenService>();
        services.AddSingleton<ISystemSleepInhibitor, SystemSleepInhibitor>();
        services.AddSingleton<IMobileReceiveService, MobileReceiveService>();
        services.AddSingleton<IMobileHistoryService, MobileHistoryService>();
        services.AddSingleton<IDeviceRegistryService, DeviceRegistryService>();
        // IPairedDeviceCounter is served by the same registry instance, so consumers can
        // inject just the count capability.
        services.AddSingleton<IPairedDeviceCounter>(sp => (IPairedDeviceCounter)sp.GetRequiredService<IDeviceRegistryService>());
        services.AddSingleton<IAgentStatusService, AgentStatusService>();
        services.AddSingleton<INetworkHealthService, NetworkHealthService>();
        // Returning the same collection lets hosts chain further registrations.
        return services;
    }
}
