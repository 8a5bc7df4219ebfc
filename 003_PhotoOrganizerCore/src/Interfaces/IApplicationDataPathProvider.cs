/*
 * Exposes the per-user application data folder, the older folder it replaced, the company and
 * application names they are built from, and helpers that join a relative name onto either folder.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface IApplicationDataPathProvider
{
    /// <summary>
    /// Current data folder: %LOCALAPPDATA%\{CompanyName}\{ApplicationName}.
    /// </summary>
    string ApplicationDataDirectory { get; }
    /// <summary>
    /// Older data folder without the company level: %LOCALAPPDATA%\{ApplicationName}.
    /// </summary>
    string LegacyApplicationDataDirectory { get; }
    string CompanyName { get; }
    string ApplicationName { get; }
    string GetApplicationDataSubPath(string subPath);
    string GetLegacyApplicationDataSubPath(string subPath);
}
