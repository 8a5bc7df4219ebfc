using System.Reflection;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Provides cached access to manifest resource names for assemblies
/// </summary>
public interface IManifestResourceCacheService
{
    /// <summary>
    /// Gets cached manifest resource names for the specified assembly
    /// </summary>
    /// <param name="assembly">The assembly to get manifest resource names from</param>
    /// <returns>Array of manifest resource names</returns>
    string[] GetResourceNames(Assembly assembly);
}
