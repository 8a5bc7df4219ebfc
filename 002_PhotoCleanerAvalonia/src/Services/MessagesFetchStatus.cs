/*
 * Declares the status values a messages fetch can report back to callers.
 */
namespace PhotoCleaner.Avalonia.Services;

public enum MessagesFetchStatus
{
    Ok,
    /// <summary>No messages endpoint is configured.</summary>
    NotConfigured,
    /// <summary>The endpoint refused the request (401).</summary>
    Unauthorized,
    Unavailable,
}
