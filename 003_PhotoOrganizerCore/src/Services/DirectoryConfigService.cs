/*
 * Keeps the input folder, output folder and feature settings in memory and stores them in a
 * per-user file through the root file service, loading that file once in the constructor. Loading
 * tries the current file first, then an older binary file, then an older JSON file, and rewrites
 * an older one in the current format before deleting it. Changes to a directory property go
 * through OnConfigurationChanged, which saves and raises ConfigurationChanged. The _isLoading flag
 * mutes that path during a load, and the load's finally block then saves and notifies once.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MessagePack;
using PhotoOrganizer.Core.Converters;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services
{
    /// <summary>
    /// MessagePack locates each value by its integer key, not by the property name, so changing or
    /// reusing a key makes existing files read into the wrong property. The JSON read in
    /// LoadConfiguration matches by name instead.
    /// </summary>
    [MessagePackObject]
    public class ConfigurationData
    {
        [Key(0)]
        public string InputDirectory { get; set; }
        [Key(1)]
        public string OutputDirectory { get; set; }
        [Key(2)]
        public AppSettings AppSettings { get; set; }
    }

    public sealed class DirectoryConfigService : IDirectoryConfigService
    {
        private const string ConfigFileName = "config.pxf";
        private const string LegacyPcdataConfigFileName = "config.pcdata";
        private const string LegacyConfigFileName = "config.json";
        private const string MarkdownFilename = "structure.md";

        private readonly string _configDirectory;
        private readonly string _configFilePath;
        private readonly string _legacyConfigFilePath;
        private readonly IRootPcdtFileService _rootPcdtFileService;
        private string _inputDirectory = string.Empty;
        private string _outputDirectory = string.Empty;
        /// <summary>
        /// Defaults for a first start. ResetConfiguration repeats these two values, while an empty
        /// or failed load falls back to a plain new AppSettings instead.
        /// </summary>
        private AppSettings _appSettings = new AppSettings
        {
            ActivateMobileSyncFeature = true,
            ActivateAgentFeature = false
        };
        /// <summary>
        /// While true, OnConfigurationChanged returns at once. It is true only inside
        /// LoadConfiguration's try block.
        /// </summary>
        private bool _isLoading = false;

        public event EventHandler ConfigurationChanged;

        public DirectoryConfigService() : this(null, null, null)
        {
        }

        public DirectoryConfigService(string configDirectory) : this(null, configDirectory, null)
        {
        }

        public DirectoryConfigService(IApplicationDataPathProvider pathProvider, IRootPcdtFileService rootPcdtFileService)
            : this(pathProvider, null, rootPcdtFileService)
        {
        }

        public DirectoryConfigService(IApplicationDataPathProvider pathProvider, string configDirectory, IRootPcdtFileService rootPcdtFileService)
        {
            // Without an injected service, a default RootPcdtFileService is built, so every
            // constructor ends up with a non-null reader and writer.
            _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();

            // Default configuration directory is the shared per-user data
            // location (resolved via IApplicationDataPathProvider).
            _configDirectory = configDirectory
                               ?? pathProvider?.ApplicationDataDirectory
                               ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "rendaRen", "Pixfolia");

            // Created up front because the save that ends LoadConfiguration, and every later save,
            // writes into this directory.
            if (!Directory.Exists(_configDirectory))
                Directory.CreateDirectory(_configDirectory);

            _configFilePath = Path.Combine(_configDirectory, ConfigFileName);
            _legacyConfigFilePath = Path.Combine(_configDirectory, LegacyConfigFileName);

            // Runs before any caller can subscribe, so the event raised at the end of this first
            // load reaches no handler, but its save still writes the current file.
            LoadConfiguration();
        }

        // Input and output directory properties
        public string InputDirectory
        {
            get => _inputDirectory;
            set
            {
                if (_inputDirectory != value)
                {
                    _inputDirectory = value;
                    OnConfigurationChanged();
                }
            }
        }

        public string OutputDirectory
        {
            get => _outputDirectory;
            set
            {
                if (_outputDirectory != value)
                {
                    _outputDirectory = value;
                    OnConfigurationChanged();
                }
            }
        }

        // Markdown path
        public string MarkdownFullPath
        {
            get
            {
                // Example: an output folder of D:\Sorted gives D:\Sorted\structure.md. An empty or
                // null output folder yields an empty string rather than a bare file name.
                if (!string.IsNullOrEmpty(OutputDirectory))
                return Path.Combine(OutputDirectory, MarkdownFilename);

                return string.Empty;
            }
        }

        /// <summary>
        /// Only the input folder must exist on disk. The output folder just has to be non-blank, so
        /// it may not exist yet.
        /// </summary>
        public bool IsConfigValid =>
            !string.IsNullOrWhiteSpace(InputDirectory) && Directory.Exists(InputDirectory) &&
            !string.IsNullOrWhiteSpace(OutputDirectory);

        public void SaveConfiguration()
        {
            // Write errors are swallowed, so callers get no signal that nothing was stored.
            TryWriteConfiguration();
        }

        public void LoadConfiguration()
        {
            try
            {
                _isLoading = true;

                if (File.Exists(_configFilePath))
                {
                    // Read and Write for this file both pass 3. A null result keeps the
                    // directories empty and replaces the settings with a plain AppSettings. The
                    // return skips both older formats even in that case.
                    var configData = _rootPcdtFileService.Read<ConfigurationData>(_configFilePath, 3);
                    if (configData != null)
                    {
                        ApplyConfigData(configData);
                    }
                    else
                    {
                        _appSettings = new AppSettings();
                    }
                    return;
                }

                var legacyPcdataConfigPath = Path.Combine(_configDirectory, LegacyPcdataConfigFileName);
                if (File.Exists(legacyPcdataConfigPath))
                {
                    // A null read here falls through to the JSON check instead of returning.
                    var configData = _rootPcdtFileService.Read<ConfigurationData>(legacyPcdataConfigPath, 3);
                    if (configData != null)
                    {
                        ApplyConfigData(configData);
                        // Migrate: write the new .pxf next to it and remove the old one.
                        if (TryWriteConfiguration())
                        {
                            // Deleted after the new file is saved, so the next start finds the current
                            // file first.
                            try
                            {
                                File.Delete(legacyPcdataConfigPath);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        return;
                    }
                }

                if (File.Exists(_legacyConfigFilePath))
                {
                    var json = File.ReadAllText(_legacyConfigFilePath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // These converters let DuplicateHandling and ImportMediaFilter values in the
                    // old JSON be read through JsonEnumConverter.
                    options.Converters.Add(new JsonEnumConverter<DuplicateHandling>());
                    options.Converters.Add(new JsonEnumConverter<ImportMediaFilter>());
                    var configData = JsonSerializer.Deserialize<ConfigurationData>(json, options);

                    // If the JSON deserializes to null, ApplyConfigData ignores it, and the values
                    // already in the fields are what gets written in the current format.
                    ApplyConfigData(configData);
                    
                    // Migrate configuration to config.pxf
                    if (TryWriteConfiguration())
                    {
                        try
                        {
                            File.Delete(_legacyConfigFilePath);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception lands here, such as malformed JSON or a failed read. It keeps
                // any directories already applied and resets only the settings.
                _appSettings = new AppSettings();
            }
            finally
            {
                _isLoading = false;
                // Runs after every load, even a failed one, so each load ends with exactly one
                // save of the current state and one event.
                OnConfigurationChanged();
            }
        }

        public void ResetConfiguration()
        {
            // Each setter fires OnConfigurationChanged when the value differs, so these lines may
            // already save, still with the old settings, before the files are deleted below.
            InputDirectory = string.Empty;
            OutputDirectory = string.Empty;
            _appSettings = new AppSettings
            {
                ActivateMobileSyncFeature = true,
                ActivateAgentFeature = false
            };

            if (File.Exists(_configFilePath))
            {
                try
                {
                    File.Delete(_configFilePath);
                }
                catch (Exception)
                {
                }
            }

            if (File.Exists(_legacyConfigFilePath))
            {
                try
                {
                    File.Delete(_legacyConfigFilePath);
                }
                catch (Exception)
                {
                }
            }

            // This final notification saves again, so a reset leaves a fresh current file with the
            // cleared values rather than no file.
            OnConfigurationChanged();
        }

        public AppSettings GetApplicationSettings()
        {
            // Returns the held instance itself, so changes made to it are stored only by a later
            // save.
            return _appSettings;
        }

        public void SaveApplicationSettings(AppSettings settings)
        {
            // A null argument is ignored and nothing is saved. A non-null one is saved directly,
            // without raising ConfigurationChanged.
            if (settings == null) return;
            _appSettings = settings;
            SaveConfiguration();
        }

        private void ApplyConfigData(ConfigurationData configData)
        {
            if (configData == null) return;
            _inputDirectory = configData.InputDirectory ?? string.Empty;
            _outputDirectory = configData.OutputDirectory ?? string.Empty;
            // Null fields in the stored data become empty strings and a plain AppSettings, so the
            // directory properties are non-null after a load.
            _appSettings = configData.AppSettings ?? new AppSettings();
        }

        /// <summary>
        /// Writes the current state; false when the write failed, so a migration keeps its older file.
        /// </summary>
        private bool TryWriteConfiguration()
        {
            try
            {
                _rootPcdtFileService.Write(_configFilePath, 3, new ConfigurationData
                {
                    InputDirectory = _inputDirectory,
                    OutputDirectory = _outputDirectory,
                    AppSettings = _appSettings
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void OnConfigurationChanged()
        {
            // Returns early during a load. LoadConfiguration's finally block does the single save
            // and notification once the flag is cleared.
            if (_isLoading)
                return;

            SaveConfiguration();
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
