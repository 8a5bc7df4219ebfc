/*
 * Wraps a configuration so that every string read through it has URL placeholders filled by a
 * UrlResolver built over that same configuration. The wrapper and its section wrapper pass keys,
 * paths, writes and reload tokens straight to the inner objects. They also wrap every section they
 * hand out, so values read at any depth through GetSection or GetChildren come back resolved.
 * Resolution happens on each read, and nothing is stored.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;

namespace PhotoCleaner.Shared.Configuration
{
    /// <summary>
    /// Extension methods for IConfiguration to support URL resolution.
    /// These provide backward compatibility for configurations that use URL templates.
    /// </summary>
    public static class ConfigurationExtensions
    {
                /// <summary>
                /// Creates a resolved configuration wrapper that automatically resolves URL templates.
                /// This is useful when you need to access configuration values with URL placeholders resolved.
                /// </summary>
                /// <param name="configuration">The configuration to wrap</param>
                /// <param name="logger">Optional logger</param>
                /// <returns>A configuration wrapper with URL resolution</returns>
                public static IConfiguration ResolveUrlPlaceholders(this IConfiguration configuration, ILogger<UrlResolver>? logger = null)
                {
                    // The resolver reads its substitutions from the unwrapped configuration, so
                    // the Subdomains values themselves are never run through resolution.
                    var resolver = new UrlResolver(configuration, logger ?? NullLogger<UrlResolver>.Instance);
                    return new ResolvedConfiguration(configuration, resolver);
                }
    }

        // Internal classes for resolved configuration
        internal class ResolvedConfiguration : IConfiguration
        {
            private readonly IConfiguration _innerConfiguration;
            private readonly IUrlResolver _urlResolver;

            public ResolvedConfiguration(IConfiguration innerConfiguration, IUrlResolver urlResolver)
            {
                _innerConfiguration = innerConfiguration;
                _urlResolver = urlResolver;
            }

            public string? this[string key]
            {
                get
                {
                    var value = _innerConfiguration[key];
                    // Missing keys stay null rather than becoming empty strings.
                    if (value == null)
                        return null;

                    // If the value contains URL templates, resolve them
                    if (value.Contains('{'))
                    {
                        return _urlResolver.ResolveUrl(value);
                    }

                    return value;
                }
                // Writes store the raw value, so reading the same key back returns it resolved,
                // not as written.
                set => _innerConfiguration[key] = value;
            }

            public IConfigurationSection GetSection(string key)
            {
                // Wrapping here keeps resolution in force for nested keys such as a section's
                // children.
                return new ResolvedConfigurationSection(_innerConfiguration.GetSection(key), _urlResolver);
            }

            public IEnumerable<IConfigurationSection> GetChildren()
            {
                // Select is lazy, so each enumeration wraps the inner children afresh.
                return _innerConfiguration.GetChildren()
                    .Select(child => new ResolvedConfigurationSection(child, _urlResolver));
            }

            public IChangeToken GetReloadToken()
            {
                // Reload tokens fire as usual. However, once the resolver has found any
                // substitutions it keeps them, so changed Subdomains values are not picked up
                // after that.
                return _innerConfiguration.GetReloadToken();
            }
        }

        internal class ResolvedConfigurationSection : IConfigurationSection
        {
            private readonly IConfigurationSection _innerSection;
            private readonly IUrlResolver _urlResolver;

            public ResolvedConfigurationSection(IConfigurationSection innerSection, IUrlResolver urlResolver)
            {
                _innerSection = innerSection;
                _urlResolver = urlResolver;
            }

            public string? this[string key]
            {
                get
                {
                    var value = _innerSection[key];
                    if (value == null)
                        return null;

                    // If the value contains URL templates, resolve them
                    if (value.Contains('{'))
                    {
                        return _urlResolver.ResolveUrl(value);
                    }

                    return value;
                }
                set => _innerSection[key] = value;
            }

            public string Key => _innerSection.Key;
            public string Path => _innerSection.Path;

            /// <summary>
            /// Same rule as the indexer: null passes through, a value with a brace is resolved on
            /// every read, and setting stores the raw text.
            /// </summary>
            public string? Value
            {
                get
                {
                    var value = _innerSection.Value;
                    if (value == null)
                        return null;

                    // If the value contains URL templates, resolve them
                    if (value.Contains('{'))
                    {
                        return _urlResolver.ResolveUrl(value);
                    }

                    return value;
                }
                set => _innerSection.Value = value;
            }

            public IConfigurationSection GetSection(string key)
            {
                // Returns a fresh wrapper on each call, sharing the one resolver.
                return new ResolvedConfigurationSection(_innerSection.GetSection(key), _urlResolver);
            }

            public IEnumerable<IConfigurationSection> GetChildren()
            {
                return _innerSection.GetChildren()
                    .Select(child => new ResolvedConfigurationSection(child, _urlResolver));
            }

            public IChangeToken GetReloadToken()
            {
                return _innerSection.GetReloadToken();
            }
        }
}
