/*
 * Reads the running app's version in its assembly, file, informational and three-part semantic
 * forms, each returned as a string.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface IAppVersionService
{
    string GetAssemblyVersion();
    string GetFileVersion();
    string GetInformationalVersion();
    string GetSemanticVersion();
}
