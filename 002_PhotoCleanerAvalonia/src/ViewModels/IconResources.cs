/*
 * Looks up a resource by key in the current application's resources for its active theme variant
 * and returns it as a StreamGeometry. It returns null when no application is running, the key is
 * not found, the resource is of another type, or the lookup throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// Resolves an <c>x:Key</c> path-geometry from the application resources at
    /// runtime, for ViewModel-side code that holds icon keys as data and needs to
    /// materialise <see cref="StreamGeometry"/> values that flow into
    /// <c>Path.Data</c> bindings.
    /// </summary>
    public static class IconResources
    {
        public static StreamGeometry? Resolve(string key)
        {
            try
            {
                return Application.Current?.TryFindResource(
                    key,
                    Application.Current.ActualThemeVariant,
                    out var value) == true
                    ? value as StreamGeometry
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
