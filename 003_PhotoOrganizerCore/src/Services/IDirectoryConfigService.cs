/*
 * Holds the input and output directory settings and the app settings. Callers set the directories,
 * then save, load or reset the configuration. MarkdownFullPath and IsConfigValid are read-only,
 * and ConfigurationChanged announces changes.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

public interface IDirectoryConfigService
{
    string InputDirectory { get; set; }
    string OutputDirectory { get; set; }
    string MarkdownFullPath { get; }
    bool IsConfigValid { get; }

    void SaveConfiguration();
    void LoadConfiguration();
    void ResetConfiguration();
    PhotoOrganizer.Core.Models.AppSettings GetApplicationSettings();
    void SaveApplicationSettings(PhotoOrganizer.Core.Models.AppSettings settings);

    event EventHandler? ConfigurationChanged;
}
