/*
 * Creates an instance of a settings type and copies matching configuration keys into its top-level
 * string properties. It then walks the object graph through reflection and fills URL placeholders
 * in string properties using the given resolver. Binding must run first, because the resolution
 * pass only rewrites values already on the instance; values set by the type's own initializers go
 * through the same pass. The two public methods differ only in accepting IConfiguration or
 * IConfigurationSection.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace PhotoCleaner.Shared.Configuration
{
    /// <summary>
    /// Binds configuration properties to ResolvedUrl properties with automatic URL resolution.
    /// </summary>
    public static class ResolvedUrlConfigurationBinder
    {
        /// <summary>
        /// Binds configuration to a model that contains ResolvedUrl properties.
        /// </summary>
        /// <typeparam name="T">The type of the configuration model.</typeparam>
        /// <param name="configuration">The configuration to bind from.</param>
        /// <param name="urlResolver">The URL resolver to use for resolving URLs.</param>
        /// <returns>The bound configuration instance.</returns>
        public static T BindWithResolvedUrls<T>(this IConfiguration configuration, IUrlResolver urlResolver)
            where T : class, new()
        {
            var instance = new T();
            
            // First, bind all string properties
            BindProperties(configuration, instance, urlResolver);
            
            // Then, resolve all ResolvedUrl properties
            ResolveUrlsInObject(instance, urlResolver);
            
            // Returns a new instance on each call. The configuration is not tracked afterwards, so
            // picking up reloaded values needs another call.
            return instance;
        }

                /// <summary>
                /// Binds configuration to a model that contains ResolvedUrl properties using IConfigurationSection.
                /// </summary>
                /// <typeparam name="T">The type of the configuration model.</typeparam>
                /// <param name="configuration">The configuration section to bind from.</param>
                /// <param name="urlResolver">The URL resolver to use for resolving URLs.</param>
                /// <returns>The bound configuration instance.</returns>
                public static T GetWithResolvedUrls<T>(this IConfigurationSection configuration, IUrlResolver urlResolver)
                    where T : class, new()
                {
                    var instance = new T();
                    
                    // First, bind all string properties
                    BindProperties(configuration, instance, urlResolver);
                    
                    // Then, resolve all ResolvedUrl properties
                    ResolveUrlsInObject(instance, urlResolver);
                    
                    return instance;
                }

        private static void BindProperties(IConfiguration configuration, object instance, IUrlResolver urlResolver)
        {
            // Only the top level is bound: each public read-write property name is looked up as a
            // direct key of this configuration, so nested objects and collections are not filled
            // from configuration here.
            var properties = instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            
            foreach (var property in properties.Where(p => p.CanRead && p.CanWrite))
            {
                var value = configuration[property.Name];
                // A missing key leaves the property at whatever the constructor set, so defaults
                // survive.
                if (value != null)
                {
                    // Only string-typed and ResolvedUrl-typed properties are considered; int, bool
                    // and other types keep their constructed values.
                    if (property.PropertyType == typeof(string))
                    {
                        property.SetValue(instance, value);
                    }
                    else if (property.PropertyType == typeof(ResolvedUrl))
                    {
                        // A string cannot be stored in a ResolvedUrl property, so the template is
                        // resolved here
                        property.SetValue(instance, ResolvedUrl.FromTemplate(value, urlResolver));
                    }
                }
            }
        }

        private static void ResolveUrlsInObject(object? obj, IUrlResolver urlResolver)
        {
            // A null nested value or a null collection item ends the walk for that branch.
            if (obj == null)
                return;

            var properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            
            foreach (var property in properties.Where(p => p.CanRead && p.CanWrite))
            {
                var value = property.GetValue(obj);
                
                if (property.PropertyType == typeof(ResolvedUrl))
                {
                    // A template set as a plain string (a type's own initializer) is a finished
                    // value with no resolver, so it is rebuilt as a template that resolves
                    if (value is ResolvedUrl { IsResolved: true } plainUrl)
                    {
                        var resolvedUrl = ResolvedUrl.FromTemplate(plainUrl.Template, urlResolver);
                        property.SetValue(obj, resolvedUrl);
                    }
                }
                else if (property.PropertyType == typeof(string))
                {
                    // Also resolve regular string properties that contain URL templates
                    if (value is string stringValue && 
                        stringValue.Contains("http") && 
                        stringValue.Contains("{"))
                    {
                        var resolvedValue = urlResolver.ResolveUrl(stringValue);
                        property.SetValue(obj, resolvedValue);
                    }
                }
                else if (value != null && 
                         !property.PropertyType.IsPrimitive && 
                         property.PropertyType != typeof(string) &&
                         property.PropertyType != typeof(DateTime) &&
                         !property.PropertyType.IsEnum)
                {
                    // Recursively process nested objects
                    if (typeof(IEnumerable).IsAssignableFrom(property.PropertyType))
                    {
                        // Handle collections
                        foreach (var item in (IEnumerable)value)
                        {
                            // Collections are enumerated and each item is walked as an object, so
                            // a plain string element has no settable property to rewrite and stays
                            // unresolved.
                            ResolveUrlsInObject(item, urlResolver);
                        }
                    }
                    else
                    {
                        // Any other non-null property value whose type is not a primitive, string,
                        // DateTime or enum is walked the same way. Types such as decimal or Guid
                        // are entered too, but they expose no settable properties.
                        ResolveUrlsInObject(value, urlResolver);
                    }
                }
            }
        }
    }
}
