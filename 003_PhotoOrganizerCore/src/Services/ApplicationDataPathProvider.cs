/*
 * Builds the two per-user data folder paths once, at construction, from the local application data
 * folder: the new one nested under a company folder, the old one directly under the local folder.
 * The sub-path helpers only join a name onto one of them; nothing here checks or creates the
 * folders.
 */
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Provides the application data paths using the new Velopack-compatible location:
/// %LOCALAPPDATA%\rendaRen\Pixfolia
/// </summary>
public sealed class ApplicationDataPathProvider : IApplicationDataPathProvider
{
    // This company name is required for Velopack support and must not be renamed
    private const string CompanyNameValue = "rendaRen";
    // This application name is required for Velopack support and must not be renamed
    private const string ApplicationNameValue = "Pixfolia";

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationDataPathProvider"/> class.
    /// </summary>
    public ApplicationDataPathProvider()
    {
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        ApplicationDataDirectory = Path.Combine(localApplicationData, CompanyNameValue, ApplicationNameValue);
        // The old path drops the company level, so it is the application folder directly under the
        // local folder.
        LegacyApplicationDataDirectory = Path.Combine(localApplicationData, ApplicationNameValue);
    }

    /// <inheritdoc />
    public string ApplicationDataDirectory { get; }

    /// <inheritdoc />
    public string LegacyApplicationDataDirectory { get; }

    /// <inheritdoc />
    public string CompanyName => CompanyNameValue;

    /// <inheritdoc />
    public string ApplicationName => ApplicationNameValue;

    /// <inheritdoc />
    public string GetApplicationDataSubPath(string subPath)
    {
        // Path.Combine returns subPath unchanged when it is rooted, so a caller must pass a
        // relative name, such as the migration marker's file name.
        return Path.Combine(ApplicationDataDirectory, subPath);
    }

    /// <inheritdoc />
    public string GetLegacyApplicationDataSubPath(string subPath)
    {
        return Path.Combine(LegacyApplicationDataDirectory, subPath);
    }
}
