/*
 * Exposes a single async entry point that callers can await on each launch, since it acts only
 * when registration is missing.
 */
namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Registers the app's custom URI protocol when it is not registered yet.
/// </summary>
public interface IProtocolRegistrationService
{
    Task RegisterProtocolIfNeededAsync();
}
