/*
 * Caches each assembly's manifest resource names by its full name, or by its simple name when the
 * full name is missing.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace PhotoOrganizer.Core.Services;

public class ManifestResourceCacheService : IManifestResourceCacheService
{
    #region fields

    private readonly ConcurrentDictionary<string, string[]> _cache = new ConcurrentDictionary<string, string[]>();

    #endregion
    
    #region functions

    public string[] GetResourceNames(Assembly assembly)
    {
        // Assembly.FullName is null for some assemblies (e.g. dynamic or assemblies without strong identity).
        // Fall back to the simple name to avoid ArgumentNullException in the concurrent dictionary.
        string key = assembly.FullName ?? assembly.GetName().Name ?? "Unknown";

        // GetOrAdd may run the lookup more than once under a race, but only one array is stored,
        // and that same array instance is returned to every later caller for the key.
        return _cache.GetOrAdd(key, _ => assembly.GetManifestResourceNames());
    }

    #endregion
}
