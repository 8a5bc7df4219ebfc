/*
 * Runs the first-launch work: an engagement API call, the thank-you page, and link-scheme
 * registration, all inside the startup timeout scope. Registration starts first and runs alongside
 * the two other calls, which run one after another. The registration task is awaited last.
 * Cancellation and other failures are logged and swallowed, so the app continues.
 */
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

public sealed class StartupService : IStartupService
{
    private readonly IEngagementApiService _engagementApiService;
    private readonly IThankYouPageService _thankYouPageService;
    private readonly IProtocolRegistrationService _protocolRegistrationService;
    private readonly ILogger<StartupService> _logger;

    public StartupService(
        IEngagementApiService engagementApiService,
        IThankYouPageService thankYouPageService,
        IProtocolRegistrationService protocolRegistrationService,
        ILogger<StartupService> logger)
    {
        _engagementApiService = engagementApiService;
        _thankYouPageService = thankYouPageService;
        _protocolRegistrationService = protocolRegistrationService;
        _logger = logger;
    }

    public async Task RunAsync()
    {
        try
        {
            using (TimeoutHelper.CreateStartupTimeout())
            {
                // Started before the other awaits, so registry work overlaps with the API call and
                // the page.
                var protocolRegistrationTask = _protocolRegistrationService.RegisterProtocolIfNeededAsync();

                await _engagementApiService.CallEngagementApiAsync();
                await _thankYouPageService.TryOpenThankYouPageOnFirstLaunchAsync();
                // Awaited last, so a fault from this task would surface in the catch blocks below.
                await protocolRegistrationTask;
            }
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException from the awaited calls is treated as the timeout and
            // logged at debug level only.
            _logger.LogDebug("Startup tasks timed out after 5 seconds. Continuing with normal startup.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "One or more startup tasks failed.");
        }
    }
}
