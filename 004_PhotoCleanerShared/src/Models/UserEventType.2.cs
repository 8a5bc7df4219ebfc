namespace PhotoCleaner.Shared.Models;

/// <summary>
/// Event Types for user engagement tracking
/// </summary>
public enum UserEventType
{
    /// <summary>
    /// An email was sent to obtain a Windows download link
    /// </summary>
    DesktopLinkRequested,

    /// <summary>
    /// Someone installed the desktop application
    /// </summary>
    DesktopInstall,

    /// <summary>
    /// Someone signed up with a valid email address
    /// </summary>
    NotifySignup,

    /// <summary>
    /// Someone signed up with a mobile number
    /// </summary>
    NotifySignupMobile,

    /// <summary>
    /// Someone signed up with an email
    /// </summary>
    NotifySignupDesktop,

    /// <summary>
    /// Members carry no explicit values, so inserting or reordering shifts the numbers of
    /// everything after this member. Any stored or transmitted numeric values would change meaning.
    /// </summary>
    NotifySignupAgent,

    /// <summary>
    /// Someone installed the mobile application
    /// </summary>
    MobileInstall,

    /// <summary>
    /// Someone updated the desktop application
    /// </summary>
    VersionUpdate,

    /// <summary>
    /// Register a social share event
    /// </summary>
    ShareApplication,
    
    /// <summary>
    /// User became a referee
    /// </summary>
    BecomeReferee
}
