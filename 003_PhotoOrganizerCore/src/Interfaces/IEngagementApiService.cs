/*
 * Sends the app's engagement report to the server.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface IEngagementApiService
{
    Task CallEngagementApiAsync();
}
