/*
 * Holds in-app update settings: an optional feed address, a fixed staging address and an optional
 * version file path.
 */
namespace PhotoCleaner.Avalonia.Options;

public sealed class VelopackUpdateOptions
{
    public string? UpdateUrl { get; set; }

    public const string StagingUpdateUrl = "https://get.app-updates.example/staging/";

    public string? VersionFilePath { get; set; }
}
