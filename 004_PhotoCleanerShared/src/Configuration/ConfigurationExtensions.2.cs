/*
 * Wraps an IConfiguration so that string values read through it, at any depth, have URL
 * placeholders filled in by a UrlResolver built over the unwrapped configuration.
 * ResolveUrlPlaceholders creates one resolver and the root wrapper. Each GetSection and
 * GetChildren call wraps the returned sections with that same resolver, so reads through sections
 * resolve too. Writes and reload tokens pass straight through to the inner configuration, and keys
 * and paths are never altered.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PhotoCleaner.Shared.Configuration;

namespace PhotoCleaner.Shared.Configuration
{
    /// <summary>
    /// Extension methods for IConfiguration to support URL placeholder resolution
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Resolves URL placeholders throughout the entire configuration
        /// </summary>
        /// <param name="configuration">The configuration instance</param>
        /// <param name="logger">Logger instance</param>
        /// <returns>New configuration with resolved URLs</returns>
        public static IConfiguration ResolveUrlPlaceholders(this IConfiguration configuration, ILogger<UrlResolver>? logger = null)
        {
            // The resolver reads Subdomains or DomainName from the raw configuration, not the
            // wrapper, so those values are used exactly as stored; NullLogger fills in when no
            // logger is given because UrlResolver calls its logger unconditionally.
            var resolver = new UrlResolver(configuration, logger ?? NullLogger<UrlResolver>.Instance);
            return new ResolvedConfiguration(configuration, resolver);
        }
    }

    /// <summary>
    /// Configuration wrapper that resolves URL placeholders
    /// </summary>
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
                return value != null && value.Contains('{') ? _urlResolver.ResolveUrl(value) : value;
            }
            // Stores the raw value, so reading it back returns the resolved form rather than
            // exactly what was written.
            set => _innerConfiguration[key] = value;
        }

        public IConfigurationSection GetSection(string key)
        {
            return new ResolvedConfigurationSection(_innerConfiguration.GetSection(key), _urlResolver);
        }

        public IEnumerable<IConfigurationSection> GetChildren()
        {
            return _innerConfiguration.GetChildren().Select(child => new ResolvedConfigurationSection(child, _urlResolver));
        }

        public Microsoft.Extensions.Primitives.IChangeToken GetReloadToken()
        {
            // UrlResolver loads its substitutions once, on the first resolve that finds any, so
            // after a reload the values read here change but the domain values filled into them do
            // not.
            return _innerConfiguration.GetReloadToken();
        }
    }

    /// <summary>
    /// Configuration section wrapper that can resolve URL placeholders
    /// </summary>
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
                // Same rule as the root indexer: only values containing '{' go through the
                // resolver.
                return value != null && value.Contains('{') ? _urlResolver.ResolveUrl(value) : value;
            }
            set => _innerSection[key] = value;
        }

        /// <summary>
        /// Key and Path come back as stored; only values are resolved.
        /// </summary>
        public string Key => _innerSection.Key;
        public string Path => _innerSection.Path;

        public string? Value
        {
            get
            {
                var value = _innerSection.Value;
                return value != null && value.Contains('{') ? _urlResolver.ResolveUrl(value) : value;
            }
            set => _innerSection.Value = value;
        }

        public IConfigurationSection GetSection(string key)
        {
            return new ResolvedConfigurationSection(_innerSection.GetSection(key), _urlResolver);
        }

        public IEnumerable<IConfigurationSection> GetChildren()
        {
            // Wrapping each child keeps resolution on for every section a caller reaches by
            // walking down the tree.
            return _innerSection.GetChildren().Select(child => new ResolvedConfigurationSection(child, _urlResolver));
        }

        public Microsoft.Extensions.Primitives.IChangeToken GetReloadToken()
        {
            return _innerSection.GetReloadToken();
        }
    }
}
