using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Shared.Configuration;

namespace PhotoCleaner.Shared.Configuration
{
    /// <summary>
    /// Extension methods for binding configuration with URL resolution
    /// </summary>
    public static class ResolvedUrlConfigurationBinder
    {
        /// <summary>
        /// Binds configuration and resolves URL placeholders in string properties
        /// </summary>
        /// <typeparam name="T">The type to bind to</typeparam>
        /// <param name="configuration">The configuration instance</param>
        /// <param name="urlResolver">URL resolver instance</param>
        /// <returns>Bound object with resolved URLs</returns>
        public static T BindWithResolvedUrls<T>(this IConfiguration configuration, IUrlResolver urlResolver)
            where T : class, new()
        {
            var result = new T();
            // Values are read through the given configuration, so a plain IConfiguration supplies
            // raw templates and the next step must resolve them.
            BindProperties(configuration, result);
            BindResolvedUrls(configuration, result, urlResolver);
            
            // Resolve URLs in all string properties
            ResolveUrlsInObject(result, urlResolver);
            
            return result;
        }

        /// <summary>
        /// Binds configuration section and resolves URL placeholders
        /// </summary>
        /// <typeparam name="T">The type to bind to</typeparam>
        /// <param name="configuration">The configuration section</param>
        /// <param name="urlResolver">URL resolver instance</param>
        /// <returns>Bound object with resolved URLs</returns>
        public static T GetWithResolvedUrls<T>(this IConfigurationSection configuration, IUrlResolver urlResolver)
            where T : class, new()
        {
            var result = new T();
            BindProperties(configuration, result);
            BindResolvedUrls(configuration, result, urlResolver);
            
            // Resolve URLs in all string properties
            ResolveUrlsInObject(result, urlResolver);
            
            return result;
        }

        /// <summary>
        /// Copies configuration values into writable string properties
        /// </summary>
        /// <param name="configuration">The configuration to read from</param>
        /// <param name="instance">The object to fill</param>
        private static void BindProperties(IConfiguration configuration, object instance)
        {
            // Properties without a setter are skipped, so get-only members and collections are
            // never filled here.
            var properties = instance.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite);

            foreach (var property in properties)
            {
                var configValue = configuration[property.Name];
                // Missing keys leave the default from the constructor of T unchanged.
                if (configValue == null) continue;

                // Only string is bound here; ResolvedUrl is bound by BindResolvedUrls. Other types,
                // including numbers and nested objects, stay at their defaults.
                if (property.PropertyType == typeof(string))
                {
                    property.SetValue(instance, configValue);
                }
            }
        }

        /// <summary>
        /// Copies configuration values into writable ResolvedUrl properties
        /// </summary>
        /// <param name="configuration">The configuration to read from</param>
        /// <param name="instance">The object to fill</param>
        /// <param name="urlResolver">URL resolver instance</param>
        private static void BindResolvedUrls(IConfiguration configuration, object instance, IUrlResolver urlResolver)
        {
            var properties = instance.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.PropertyType == typeof(ResolvedUrl));

            foreach (var property in properties)
            {
                var configValue = configuration[property.Name];
                if (configValue == null) continue;
                property.SetValue(instance, ResolvedUrl.FromTemplate(configValue, urlResolver));
            }
        }

        /// <summary>
        /// Resolves URL placeholders in object properties
        /// </summary>
        /// <param name="obj">The object to process</param>
        /// <param name="urlResolver">URL resolver instance</param>
        private static void ResolveUrlsInObject(object? obj, IUrlResolver urlResolver)
        {
            if (obj == null) return;

            var properties = obj.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite);

            foreach (var property in properties)
            {
                var value = property.GetValue(obj);
                
                // Handle ResolvedUrl properties
                if (property.PropertyType == typeof(ResolvedUrl))
                {
                    // Only a value set as a plain string (finished, with no resolver) is
                    // converted. One bound with a resolver is left as it is.
                    if (value is ResolvedUrl { IsResolved: true } template)
                    {
                        var resolved = ResolvedUrl.FromTemplate(template.Template, urlResolver);
                        property.SetValue(obj, resolved);
                    }
                }
                // Handle string properties that might contain URLs
                else if (property.PropertyType == typeof(string) && value is string str && 
                         str.Contains("http") && str.Contains('{'))
                {
                    var resolved = urlResolver.ResolveUrl(str);
                    property.SetValue(obj, resolved);
                }
                // Handle nested objects and collections
                else if (value != null && !property.PropertyType.IsPrimitive && 
                         property.PropertyType != typeof(string) && 
                         property.PropertyType != typeof(DateTime) &&
                         !property.PropertyType.IsEnum)
                {
                    // A string-keyed collection is walked item by item. Each item's own writable
                    // properties are resolved, but plain strings inside it are not replaced,
                    // because the resolved copy is never stored back.
                    if (typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType))
                    {
                        // Handle collections
                        foreach (var item in (System.Collections.IEnumerable)value)
                        {
                            ResolveUrlsInObject(item, urlResolver);
                        }
                    }
                    else
                    {
                        // The walk recurses with no cycle check, so an object graph that refers
                        // back to itself does not terminate.
                        ResolveUrlsInObject(value, urlResolver);
                    }
                }
            }
        }
    }
}
