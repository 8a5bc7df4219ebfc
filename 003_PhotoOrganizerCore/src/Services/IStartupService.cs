/*
 * Exposes a single async entry point for startup work.
 */
namespace PhotoOrganizer.Core.Services;

public interface IStartupService
{
    Task RunAsync();
}
