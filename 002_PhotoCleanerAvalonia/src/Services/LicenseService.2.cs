/*
 * Declares the outcomes a licence activation attempt can report, plus the contracts for choosing a
 * language at startup and sending a signup notice, with no behaviour of its own.
 */
namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Outcome of a license activation attempt.
/// </summary>
public enum LicenseActivationOutcome
{
    Activated,
    /// <summary>This key is already active on this device.</summary>
    AlreadyActivated,
    InvalidKey,
    /// <summary>The key matches no license account.</summary>
    NotFound,
    /// <summary>The key is registered to a different device.</summary>
    ActivatedElsewhere,
    Revoked,
    /// <summary>The machine resolves but has no license yet (and isn't revoked).</summary>
    NotRegistered,
    Unavailable,
}

public interface IStartupLanguageService
{
    Task EnsureLanguageSelectedAsync();
}

public interface INotifySignupService
{
    /// <summary>
    /// Only email and language are required, while os, app and the cancellation token may be left
    /// out, and the Task yields a bool.
    /// </summary>
    Task<bool> NotifyAsync(string email, string language, string? os = null, string? app = null, CancellationToken cancellationToken = default);
}
