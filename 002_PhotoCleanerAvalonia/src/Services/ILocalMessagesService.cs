/*
 * Posts the app's own messages (an update available, and the other app texts) into the inbox.
 */
namespace PhotoCleaner.Avalonia.Services;

public interface ILocalMessagesService
{
    void Start();
    void NotifyUpdateAvailable(string version);
}
