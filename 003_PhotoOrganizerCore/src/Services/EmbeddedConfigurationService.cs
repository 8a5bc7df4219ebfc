/*
 * Loads the application settings JSON embedded in the entry assembly once, from the constructor,
 * and keeps the parsed document for lookups by top-level property name. If no resource is found or
 * parsing fails, the document stays null, and the reason is logged and also written to a text file
 * in the temporary folder. Every lookup then returns null or an empty dictionary. GetValue reads a
 * string, GetSection binds an object, and GetSectionAsDictionary turns one object's properties
 * into strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace PhotoOrganizer.Core.Services
{
    public class EmbeddedConfigurationService
    {
        private readonly ILogger<EmbeddedConfigurationService> _logger;
        private readonly IManifestResourceCacheService _cacheService;
        /// <summary>
        /// Null until a parse succeeds. It stays null for the service's lifetime if loading fails,
        /// because LoadConfiguration runs only from the constructor.
        /// </summary>
        private JsonDocument? _configDocument;

        public EmbeddedConfigurationService(
            ILogger<EmbeddedConfigurationService> logger,
            IManifestResourceCacheService cacheService)
        {
            _logger = logger;
            _cacheService = cacheService;
            LoadConfiguration();
        }

        private void LoadConfiguration()
        {
            try
            {
                // Falls back to this class's own assembly when there is no entry assembly.
                var assembly = Assembly.GetEntryAssembly() ?? typeof(EmbeddedConfigurationService).Assembly;
                var resourceNames = _cacheService.GetResourceNames(assembly);

                _logger.LogInformation("Available embedded resources: {Resources}", string.Join(", ", resourceNames));

                // Prefer appsettings.json (without Development suffix) as the primary configuration.
                var resourceName = resourceNames.FirstOrDefault(name =>
                                       name.Contains("appsettings.json", StringComparison.OrdinalIgnoreCase) &&
                                       !name.Contains("Development", StringComparison.OrdinalIgnoreCase))
                                   ?? resourceNames.FirstOrDefault(name => name.Contains("appsettings", StringComparison.OrdinalIgnoreCase));

                // Example: with resources App.appsettings.Development.json and
                // App.appsettings.json, the second is chosen. With only the Development one, the
                // fallback picks it. Null here means no resource name contains appsettings at all.
                if (resourceName == null)
                {
                    var errorMessage = $"[EmbeddedConfigurationService] ERROR: No appsettings resource found. Available: {string.Join(", ", resourceNames)}";
                    _logger.LogWarning("No embedded appsettings resource found. Available resources: {Resources}", string.Join(", ", resourceNames));
                    // Every failure path overwrites the same file in the temporary folder, so it
                    // holds only the latest failure.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "photocleaner_config_error.txt"), errorMessage);
                    return;
                }

                _logger.LogInformation("Loading embedded configuration from: {ResourceName}", resourceName);

                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    var errorMessage = $"[EmbeddedConfigurationService] ERROR: Could not load resource: {resourceName}";
                    _logger.LogWarning("Could not load embedded resource: {ResourceName}", resourceName);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "photocleaner_config_error.txt"), errorMessage);
                    return;
                }

                using var reader = new StreamReader(stream, Encoding.UTF8);
                var json = reader.ReadToEnd();
                
                // Malformed JSON throws here and is handled by the catch below, leaving the
                // document null.
                _configDocument = JsonDocument.Parse(json);
                _logger.LogInformation("Successfully loaded embedded configuration");
            }
            catch (Exception ex)
            {
                var errorMessage = $"[EmbeddedConfigurationService] EXCEPTION: {ex.Message}\n{ex.StackTrace}";
                _logger.LogWarning(ex, "Failed to load embedded configuration");
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "photocleaner_config_error.txt"), errorMessage);
            }
        }

        public string? GetValue(string key)
        {
            if (_configDocument == null) return null;
            
            if (_configDocument.RootElement.TryGetProperty(key, out var element))
            {
                // Only top-level keys are looked up, matched exactly. GetString returns null for a
                // JSON null and throws for numbers, booleans, objects or arrays, and this method
                // does not catch that.
                return element.GetString();
            }
            
            return null;
        }

        public T? GetSection<T>(string sectionName) where T : class, new()
        {
            if (_configDocument == null) return null;
            
            if (_configDocument.RootElement.TryGetProperty(sectionName, out var element))
            {
                try
                {
                    // Uses default serializer options, so property names match case-sensitively. A
                    // deserialization failure is logged and yields null, the same as a missing
                    // section.
                    return JsonSerializer.Deserialize<T>(element.GetRawText());
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to deserialize section {SectionName}", sectionName);
                }
            }
            
            return null;
        }

        public Dictionary<string, string> GetSectionAsDictionary(string sectionName)
        {
            var result = new Dictionary<string, string>();
            
            if (_configDocument == null)
            {
                _logger.LogWarning("Configuration document is null, cannot get section {SectionName}", sectionName);
                return result;
            }
            
            if (_configDocument.RootElement.TryGetProperty(sectionName, out var element))
            {
                // EnumerateObject throws if the section is not a JSON object, and this method does
                // not catch that.
                foreach (var prop in element.EnumerateObject())
                {
                    // Strings are unquoted, and other values keep their JSON text. For example, 5
                    // becomes "5" and true becomes "true".
                    var value = prop.Value.ValueKind == JsonValueKind.String 
                        ? prop.Value.GetString() 
                        : prop.Value.GetRawText();
                    
                    if (value != null)
                    {
                        result[prop.Name] = value;
                    }
                }
                
                _logger.LogInformation("Section {SectionName} loaded with {Count} keys", sectionName, result.Count);
            }
            else
            {
                _logger.LogWarning("Section {SectionName} not found in configuration", sectionName);
            }
            
            return result;
        }
    }
}
