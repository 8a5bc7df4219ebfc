/*
 * Registers the photocleaner link scheme for the current user, once, so that opening such a link
 * starts this executable with the link as its argument. A settings flag records success. The work
 * runs on a thread-pool task. A failure is logged as a warning and leaves the flag unset, so the
 * next call tries again.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PhotoOrganizer.Core.Models;
using System.Diagnostics;

namespace PhotoOrganizer.Core.Services;

public sealed class ProtocolRegistrationService : IProtocolRegistrationService
{
    private const string ProtocolName = "photocleaner";
    private const string ProtocolDescription = "URL:PhotoCleaner";

    private readonly IDirectoryConfigService _configService;
    private readonly ILogger<ProtocolRegistrationService> _logger;

    public ProtocolRegistrationService(
        IDirectoryConfigService configService,
        ILogger<ProtocolRegistrationService> logger)
    {
        _configService = configService;
        _logger = logger;
    }

    public Task RegisterProtocolIfNeededAsync()
    {
        // Runs on the thread pool, so the registry and settings I/O do not block the caller.
        return Task.Run(() =>
        {
            try
            {
                var settings = _configService.GetApplicationSettings();
                if (settings.HasRegisteredProtocol)
                {
                    _logger.LogDebug("Protocol already registered for current user. Skipping registration.");
                    return;
                }

                RegisterProtocol();
                // The flag is set only after RegisterProtocol returns without throwing.
                settings.HasRegisteredProtocol = true;
                _configService.SaveApplicationSettings(settings);

                _logger.LogInformation("Protocol {Protocol} successfully registered.", ProtocolName);
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the returned task completes normally even when
                // registration fails.
                _logger.LogWarning(ex, "Failed to register custom protocol {ProtocolName}.", ProtocolName);
            }
        });
    }

    private static void RegisterProtocol()
    {
        // The running process's main module path is used for both the launch command and the icon.
        string? executablePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(executablePath))
            throw new InvalidOperationException("Unable to resolve current executable path for protocol registration.");

        // Windows puts the full link in place of %1. The quotes keep an executable path with
        // spaces, and the link, as single arguments.
        string command = $"\"{executablePath}\" \"%1\"";
        const string protocolKeyPath = @"Software\\Classes\\photocleaner";

        using RegistryKey protocolKey = Registry.CurrentUser.CreateSubKey(protocolKeyPath)
            ?? throw new InvalidOperationException("Failed to create protocol key in registry.");

        protocolKey.SetValue(string.Empty, ProtocolDescription);
        // The empty "URL Protocol" value is what makes Windows treat this class key as a link
        // scheme.
        protocolKey.SetValue("URL Protocol", string.Empty);

        using RegistryKey? defaultIconKey = protocolKey.CreateSubKey("DefaultIcon");
        // The icon is optional, so a null subkey is skipped. The command subkey below is required
        // and throws if missing, and the catch in RegisterProtocolIfNeededAsync handles that
        // exception.
        defaultIconKey?.SetValue(string.Empty, executablePath);

        using RegistryKey? shellKey = protocolKey.CreateSubKey("shell");
        using RegistryKey? openKey = shellKey?.CreateSubKey("open");
        using RegistryKey commandKey = openKey?.CreateSubKey("command")
            ?? throw new InvalidOperationException("Failed to create command subkey for protocol registration.");

        commandKey.SetValue(string.Empty, command);
    }
}
