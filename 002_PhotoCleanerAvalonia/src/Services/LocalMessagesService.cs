/*
 * Posts the app's own messages into the inbox (IMessageService), as translation keys resolved at
 * display time: "update available" (msgUpdateTitleFormat/msgUpdateBody, once per version) and,
 * from Start, a trial reminder (msgTrialTitleFormat/msgTrialBodyFormat with the days left, once per
 * trial) whenever the entitlement is a running trial. Messages from devices, imports and organize
 * runs come from the agent, not from here. An id already in the inbox is never posted again, so a
 * message the user deleted or read stays that way.
 */
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.Services;

public sealed class LocalMessagesService : ILocalMessagesService
{
    private readonly IMessageService _messageService;
    private readonly IEntitlementService _entitlementService;
    private readonly object _gate = new();
    private bool _started;

    public LocalMessagesService(IMessageService messageService, IEntitlementService entitlementService)
    {
        _messageService = messageService;
        _entitlementService = entitlementService;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
        }
        // The entitlement loads in the background, so a trial often shows up only on Changed.
        _entitlementService.Changed += (_, _) => PostTrialReminder();
        PostTrialReminder();
    }

    public void NotifyUpdateAvailable(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return;
        Post(new AppMessage
        {
            Id = "app-update-" + version,
            Source = MessageSource.App,
            Kind = MessageKind.Update,
            TitleKey = "msgUpdateTitleFormat",
            TitleArgs = [version],
            BodyKey = "msgUpdateBody",
        });
    }

    private void PostTrialReminder()
    {
        var entitlement = _entitlementService.Current;
        if (entitlement.TrialDaysLeft is not { } days) return;
        var daysText = days.ToString();
        Post(new AppMessage
        {
            Id = "app-trial-" + entitlement.TrialEndsUtc!.Value.UtcDateTime.ToString("yyyyMMdd"),
            Source = MessageSource.App,
            Kind = MessageKind.Trial,
            TitleKey = "msgTrialTitleFormat",
            TitleArgs = [daysText],
            BodyKey = "msgTrialBodyFormat",
            BodyArgs = [daysText],
        });
    }

    private void Post(AppMessage message)
    {
        lock (_gate)
        {
            if (_messageService.Messages.Any(m => string.Equals(m.Id, message.Id, StringComparison.OrdinalIgnoreCase)))
                return;
            _messageService.AddMessage(message);
        }
    }
}
