/*
 * Asks the agent feed for the latest agent version; throws when it cannot be had.
 */
namespace PhotoCleaner.Avalonia.Services;

public interface IAgentInstallInfoService
{
    Task<string> GetLatestAvailableVersionAsync();
}
