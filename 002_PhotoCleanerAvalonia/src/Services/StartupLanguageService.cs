/*
 * First-run language gate: when AppSettings has no UiLanguage yet, shows the language picker and
 * saves the chosen language. A picker closed without a choice saves nothing, so it comes back at
 * the next start. Never throws: App awaits it without a catch before the terms check.
 */
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Services;

namespace PhotoCleaner.Avalonia.Services;

public sealed class StartupLanguageService : IStartupLanguageService
{
    private readonly IDirectoryConfigService _configService;
    private readonly IDialogService _dialogService;
    private readonly ILogger<StartupLanguageService> _logger;

    public StartupLanguageService(IDirectoryConfigService configService, IDialogService dialogService, ILogger<StartupLanguageService> logger)
    {
        _configService = configService;
        _dialogService = dialogService;
        _logger = logger;
    }

    public async Task EnsureLanguageSelectedAsync()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_configService.GetApplicationSettings().UiLanguage)) return;

            var code = await _dialogService.ShowLanguagePickerAsync();
            if (string.IsNullOrWhiteSpace(code)) return;

            // Saved as LocalizationManager keeps it, like MainViewModel's language menu.
            LocalizationManager.Instance.Language = code;
            var settings = _configService.GetApplicationSettings();
            settings.UiLanguage = LocalizationManager.Instance.Language;
            _configService.SaveApplicationSettings(settings);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Startup language selection failed");
        }
    }
}
