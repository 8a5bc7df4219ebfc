using System.Text.Json.Serialization;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Describes the latest application build advertised by the update endpoint.
/// </summary>
/// <remarks>
/// The model properties use web-style camel-case names so that values such as
/// "appInstallerUrl" deserialize independently of the platform default
/// serializer options.
/// </remarks>
public class UpdateInfo
{
    /// <summary>Gets or sets the advertised application version.</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>Gets or sets the canonical assembly version for the advertised build.</summary>
    [JsonPropertyName("assemblyVersion")]
    public string AssemblyVersion { get; set; } = "";

    /// <summary>Gets or sets the Windows file version for the advertised build.</summary>
    [JsonPropertyName("fileVersion")]
    public string FileVersion { get; set; } = "";

    /// <summary>Gets or sets a value indicating whether this build is a public release.</summary>
    [JsonPropertyName("publicRelease")]
    public bool PublicRelease { get; set; }

    /// <summary>Gets or sets the prerelease weighting applied while comparing this build.</summary>
    [JsonPropertyName("prereleaseWeight")]
    public int PrereleaseWeight { get; set; }

    /// <summary>Gets or sets the generic installer URL advertised by the update endpoint.</summary>
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    /// <summary>Gets or sets the App Installer manifest URL for the advertised build.</summary>
    [JsonPropertyName("appInstallerUrl")]
    public string AppInstallerUrl { get; set; } = "";

    /// <summary>Gets or sets the MSIX package URL for the advertised build.</summary>
    [JsonPropertyName("msixUrl")]
    public string MsixUrl { get; set; } = "";

    /// <summary>Gets or sets a value indicating whether the advertised build is required.</summary>
    [JsonPropertyName("isRequired")]
    public bool IsRequired { get; set; }

    /// <summary>Gets or sets the release notes URL for the advertised build.</summary>
    [JsonPropertyName("releaseNotesUrl")]
    public string ReleaseNotesUrl { get; set; } = "";
}
