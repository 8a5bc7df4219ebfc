/*
 * Exposes a single async call that tries to open a thank-you page on first launch.
 */
namespace PhotoOrganizer.Core.Services;

public interface IThankYouPageService
{
    Task TryOpenThankYouPageOnFirstLaunchAsync();
}
