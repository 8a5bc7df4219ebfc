/*
 * Lists user event kinds. With no explicit values, members number from 0 in declaration order, so
 * inserting or reordering members shifts the number of every later member.
 */
using System;

namespace PhotoCleaner.Shared.Models
{
    /// <summary>
    /// Enum of user event types available in PhotoCleaner.
    /// </summary>
    public enum UserEventType
    {
        DesktopLinkRequested,
        DesktopInstall,
        NotifySignup,
        NotifySignupMobile,
        NotifySignupDesktop,
        NotifySignupAgent,
        MobileInstall,
        VersionUpdate,
        ShareApplication,
        BecomeReferee,
        Unsubscribed,
        NotifySignupPro,
    }
}
