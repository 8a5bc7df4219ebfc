/*
 * Reads version strings from the app's entry assembly in several forms, returning "Unknown"
 * whenever the assembly or the value is absent. GetSemanticVersion builds on GetAssemblyVersion
 * and cuts the result to three parts.
 */
using System.Diagnostics;
using System.Reflection;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

public class AppVersionService : IAppVersionService
{
    public string GetAssemblyVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null)
            return "Unknown";

        var version = assembly.GetName().Version;
        return version != null ? version.ToString() : "Unknown";
    }

    public string GetFileVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null)
            return "Unknown";

        // The file version comes from the version resource of the assembly file on disk, found
        // through its Location.
        var versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
        return versionInfo.FileVersion ?? "Unknown";
    }

    public string GetInformationalVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null)
            return "Unknown";

        var attr = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        // The informational version is returned exactly as stored, including any text after the
        // numbers, such as a "+" build suffix.
        return attr?.InformationalVersion ?? "Unknown";
    }

    public string GetSemanticVersion()
    {
        var version = GetAssemblyVersion();
        if (version == "Unknown" || !Version.TryParse(version, out var parsed))
            return version;

        return $"{parsed.Major}.{parsed.Minor}.{parsed.Build}";
    }
}
