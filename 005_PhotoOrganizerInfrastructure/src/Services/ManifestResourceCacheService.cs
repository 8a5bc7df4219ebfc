/*
 * Forwards resource-name lookups for an assembly to another IManifestResourceCacheService passed
 * at construction; the constructor throws ArgumentNullException when that dependency is null.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Services;

namespace PhotoOrganizer.Infrastructure.Services;

/// <summary>
/// Wraps the core manifest resource cache service.
/// </summary>
public class ManifestResourceCacheService : IManifestResourceCacheService
{
    private readonly IManifestResourceCacheService _coreService;

    public ManifestResourceCacheService(
        IManifestResourceCacheService coreService)
    {
        _coreService = coreService ?? throw new ArgumentNullException(nameof(coreService));
    }

    public string[] GetResourceNames(Assembly assembly)
        => _coreService.GetResourceNames(assembly);
}
