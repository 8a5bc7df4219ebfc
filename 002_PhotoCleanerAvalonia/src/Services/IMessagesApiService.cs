/*
 * Fetches the online notices published since a given time.
 */
namespace PhotoCleaner.Avalonia.Services;

public interface IMessagesApiService
{
    Task<MessagesFetchResult> FetchMessagesAsync(DateTime? since, CancellationToken cancellationToken = default);
}
