/*
 * Creates cancellation sources that cancel themselves after a fixed delay, for network calls that
 * must not hold up the app: a short one for ordinary requests and a slightly longer one for
 * startup work.
 */
namespace PhotoOrganizer.Core.Helpers;

public static class TimeoutHelper
{
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(5);

    public static CancellationTokenSource CreateShortTimeout() => new(ShortTimeout);

    public static CancellationTokenSource CreateStartupTimeout() => new(StartupTimeout);
}
