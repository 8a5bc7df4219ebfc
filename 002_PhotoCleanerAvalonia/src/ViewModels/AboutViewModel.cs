/*
 * Drives the About page: the app version, the current plan and trial from IEntitlementService,
 * licence activation through ILicenseService, the server's offers, the purchase, compare and
 * support links opened through IUriLauncher, and the update check and install through
 * IVelopackUpdateService. A key that is empty or does not have the licence form is refused here,
 * before any request. Each activation outcome shows its own localized message, green for the two
 * success outcomes and red for the rest. Plan-dependent texts are computed on read and raised again
 * when the entitlement or the UI language changes; a language change also reloads the offers,
 * which the server words per language. Update results are shown in the page's message overlay.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PhotoCleaner.Avalonia.Interfaces;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Options;

namespace PhotoCleaner.Avalonia.ViewModels;

public class AboutViewModel : BaseViewModel
{
    private readonly IEntitlementService _entitlementService;
    private readonly ILicenseService _licenseService;
    private readonly IVelopackUpdateService _updateService;
    private readonly IUriLauncher _uriLauncher;
    private readonly IOptions<ApiEndpointsOptions> _apiEndpoints;
    private readonly ILogger<AboutViewModel> _logger;
    private readonly AsyncRelayCommand _activateLicenseCommand;

    private string _licenseKeyInput = string.Empty;
    private bool _isActivatingLicense;
    private string _licenseMessage = string.Empty;
    private bool _isLicenseSuccess;
    private bool _isLicenseError;
    private bool _isCheckingForUpdates;
    private bool _isUpdateMessageVisible;
    private string _updateMessageTitle = string.Empty;
    private string _updateMessageText = string.Empty;

    public AboutViewModel(
        IAppVersionService appVersionService,
        IEntitlementService entitlementService,
        ILicenseService licenseService,
        IVelopackUpdateService updateService,
        IUriLauncher uriLauncher,
        IOptions<ApiEndpointsOptions> apiEndpoints,
        ILogger<AboutViewModel> logger)
    {
        _entitlementService = entitlementService;
        _licenseService = licenseService;
        _updateService = updateService;
        _uriLauncher = uriLauncher;
        _apiEndpoints = apiEndpoints;
        _logger = logger;

        AppVersion = appVersionService.GetSemanticVersion();

        _activateLicenseCommand = new AsyncRelayCommand(ActivateLicenseAsync, () => CanActivateLicense);
        BuyProCommand = new AsyncRelayCommand(() => OpenPurchaseAsync("pro", null));
        BuyExpertCommand = new AsyncRelayCommand(() => OpenPurchaseAsync("expert", null));
        // No tier: the purchase link falls back to the page that lists every plan.
        ComparePlansCommand = new AsyncRelayCommand(() => OpenPurchaseAsync(string.Empty, null));
        ContactSupportCommand = new AsyncRelayCommand(() => OpenUrlAsync(_apiEndpoints.Value.SupportContact.Value));
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync);
        UpdateNowCommand = new AsyncRelayCommand(UpdateNowAsync);
        CloseUpdateMessageCommand = new RelayCommand(() => IsUpdateMessageVisible = false);

        // A refresh may come from any thread; the plan texts are raised on the UI thread.
        _entitlementService.Changed += (_, _) => Dispatcher.UIThread.Post(RaisePlanChanged);
        Loc.PropertyChanged += (_, _) =>
        {
            RaisePlanChanged();
            OnPropertyChanged(nameof(ActivateLicenseLabel));
            _ = LoadOffersAsync();
        };
    }

    public string AppVersion { get; }

    // ── Plan and trial ──────────────────────────────────────────────

    private Entitlement Current => _entitlementService.Current;

    public string TierName => Current.Tier switch
    {
        ProductTier.Pro => Loc.TierPro,
        ProductTier.Expert => Loc.TierExpert,
        ProductTier.Business => Loc.TierBusiness,
        ProductTier.Trial => Loc.TierTrial,
        _ => Loc.TierFree
    };

    public bool IsInTrial => Current.IsInTrial;

    public string TrialDaysText => Current.TrialDaysLeft is { } days
        ? string.Format(Loc.AboutTrialDaysFormat, days)
        : string.Empty;

    /// <summary>True while no paid plan is held.</summary>
    private bool IsUnpaid => Current.Tier is ProductTier.Free or ProductTier.Trial;

    // ── Licence key ─────────────────────────────────────────────────

    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => SetProperty(ref _licenseKeyInput, value ?? string.Empty);
    }

    public ICommand ActivateLicenseCommand => _activateLicenseCommand;

    public bool IsActivatingLicense
    {
        get => _isActivatingLicense;
        private set
        {
            if (!SetProperty(ref _isActivatingLicense, value))
                return;
            OnPropertyChanged(nameof(CanActivateLicense));
            OnPropertyChanged(nameof(ActivateLicenseLabel));
            _activateLicenseCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Not tied to the key's content: an empty or malformed key may be submitted and is answered
    /// with the invalid-key message.
    /// </summary>
    public bool CanActivateLicense => !IsActivatingLicense;

    public string ActivateLicenseLabel => IsActivatingLicense ? Loc.LicActivating : Loc.LicActivate;

    /// <summary>With a paid plan the key entry changes the plan rather than unlocking one.</summary>
    public string LicenseKeyHint => IsUnpaid ? Loc.LicKeyHint : Loc.LicChangeHint;

    public string LicenseMessage
    {
        get => _licenseMessage;
        private set => SetProperty(ref _licenseMessage, value);
    }

    public bool IsLicenseSuccess
    {
        get => _isLicenseSuccess;
        private set => SetProperty(ref _isLicenseSuccess, value);
    }

    public bool IsLicenseError
    {
        get => _isLicenseError;
        private set => SetProperty(ref _isLicenseError, value);
    }

    // ── Purchase ────────────────────────────────────────────────────

    public string PurchaseTitle => IsUnpaid ? Loc.LicBuyTitle : Loc.LicChangeTitle;

    public ICommand BuyProCommand { get; }
    public ICommand BuyExpertCommand { get; }
    public ICommand ComparePlansCommand { get; }

    /// <summary>Pro is offered only to those without a paid plan.</summary>
    public bool CanBuyPro => IsUnpaid;

    /// <summary>Expert is offered to everyone below it.</summary>
    public bool CanBuyExpert => Current.Tier is not (ProductTier.Expert or ProductTier.Business);

    public string BuyExpertLabel => Current.Tier == ProductTier.Pro ? Loc.LicUpgradeExpert : Loc.LicBuyExpert;

    public ObservableCollection<OfferItemViewModel> Offers { get; } = new();

    public bool HasOffers => Offers.Count > 0;

    public ICommand ContactSupportCommand { get; }

    // ── Updates ─────────────────────────────────────────────────────

    public ICommand CheckForUpdatesCommand { get; }
    public ICommand UpdateNowCommand { get; }
    public ICommand CloseUpdateMessageCommand { get; }

    public bool IsCheckingForUpdates
    {
        get => _isCheckingForUpdates;
        private set => SetProperty(ref _isCheckingForUpdates, value);
    }

    public bool IsUpdateMessageVisible
    {
        get => _isUpdateMessageVisible;
        private set => SetProperty(ref _isUpdateMessageVisible, value);
    }

    public string UpdateMessageTitle
    {
        get => _updateMessageTitle;
        private set => SetProperty(ref _updateMessageTitle, value);
    }

    public string UpdateMessageText
    {
        get => _updateMessageText;
        private set => SetProperty(ref _updateMessageText, value);
    }

    // ── Actions ─────────────────────────────────────────────────────

    private async Task ActivateLicenseAsync()
    {
        // A blank or malformed key never reaches the server.
        var key = LicenseService.NormalizeKey(LicenseKeyInput);
        if (key is null)
        {
            ShowLicenseResult(LicenseActivationOutcome.InvalidKey);
            return;
        }

        IsActivatingLicense = true;
        LicenseMessage = string.Empty;
        IsLicenseSuccess = false;
        IsLicenseError = false;
        try
        {
            var outcome = await _licenseService.ActivateAsync(key);
            _logger.LogInformation("Licence activation outcome: {Outcome}", outcome);
            if (outcome is LicenseActivationOutcome.Activated or LicenseActivationOutcome.AlreadyActivated)
            {
                LicenseKeyInput = string.Empty;
                RaisePlanChanged();
            }
            ShowLicenseResult(outcome);
        }
        finally
        {
            IsActivatingLicense = false;
        }
    }

    private void ShowLicenseResult(LicenseActivationOutcome outcome)
    {
        LicenseMessage = outcome switch
        {
            LicenseActivationOutcome.Activated => string.Format(Loc.LicOkActivatedFormat, TierName),
            LicenseActivationOutcome.AlreadyActivated => Loc.LicOkAlready,
            LicenseActivationOutcome.InvalidKey => Loc.LicErrInvalid,
            LicenseActivationOutcome.NotFound => Loc.LicErrNotFound,
            LicenseActivationOutcome.ActivatedElsewhere => Loc.LicErrElsewhere,
            LicenseActivationOutcome.Revoked => Loc.LicErrRevoked,
            LicenseActivationOutcome.NotRegistered => Loc.LicErrNotRegistered,
            _ => Loc.LicErrUnavailable
        };
        var success = outcome is LicenseActivationOutcome.Activated or LicenseActivationOutcome.AlreadyActivated;
        IsLicenseSuccess = success;
        IsLicenseError = !success;
    }

    /// <summary>
    /// Replaces the offer cards with the server's current list in the UI language; a failed fetch
    /// comes back empty from the service, which hides the offers block. The page asks again each
    /// time it is shown, since this view model is made at start, before the first token exists.
    /// </summary>
    public async Task LoadOffersAsync()
    {
        try
        {
            var offers = await _licenseService.GetOffersAsync(Loc.Language);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Offers.Clear();
                foreach (var offer in offers)
                    Offers.Add(new OfferItemViewModel(offer, BuyOfferAsync, url => _ = OpenUrlAsync(url)));
                OnPropertyChanged(nameof(HasOffers));
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load the offers");
        }
    }

    private Task BuyOfferAsync(AppOffer offer) => OpenPurchaseAsync(offer.TargetTier ?? "pro", offer.Id);

    private async Task OpenPurchaseAsync(string tier, string? offerId)
    {
        var url = await _licenseService.BuildPurchaseUrlAsync(tier, Loc.Language, offerId);
        await OpenUrlAsync(url);
    }

    private async Task OpenUrlAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            _logger.LogWarning("Not an absolute URL, not opened: {Url}", url);
            return;
        }
        await _uriLauncher.OpenAsync(uri);
    }

    /// <summary>Fixed English text, as the other update results.</summary>
    private const string NotInstalledText =
        "This copy was not installed with the installer, so it cannot update itself. Install the latest version from the download page.";

    private async Task CheckForUpdatesAsync()
    {
        if (!_updateService.IsInstalled)
        {
            ShowUpdateMessage(NotInstalledText);
            return;
        }
        IsCheckingForUpdates = true;
        try
        {
            var result = await _updateService.CheckForUpdateAsync();
            // No locale keys exist for these results; the fixed English texts follow the
            // startup prompt's.
            ShowUpdateMessage(result.IsUpdateAvailable
                ? "A new version (" + result.AvailableVersion + ") is available. Choose Update to install it."
                : "You are running the latest version.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
            ShowUpdateMessage("Could not check for updates: " + ex.Message);
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
    }

    private async Task UpdateNowAsync()
    {
        if (!_updateService.IsInstalled)
        {
            ShowUpdateMessage(NotInstalledText);
            return;
        }
        IsCheckingForUpdates = true;
        try
        {
            // An update already downloaded in the background is applied at once; otherwise it is
            // checked for and downloaded first.
            if (_updateService.HasPendingUpdate || await _updateService.CheckAndPrepareUpdateAsync())
            {
                _updateService.ApplyUpdateAndRestart();
                return;
            }
            ShowUpdateMessage("You are running the latest version.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update install failed");
            ShowUpdateMessage("Could not install the update: " + ex.Message);
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
    }

    private void ShowUpdateMessage(string text)
    {
        UpdateMessageTitle = Loc.AboutUpdates;
        UpdateMessageText = text;
        IsUpdateMessageVisible = true;
    }

    private void RaisePlanChanged()
    {
        OnPropertyChanged(nameof(TierName));
        OnPropertyChanged(nameof(IsInTrial));
        OnPropertyChanged(nameof(TrialDaysText));
        OnPropertyChanged(nameof(LicenseKeyHint));
        OnPropertyChanged(nameof(PurchaseTitle));
        OnPropertyChanged(nameof(CanBuyPro));
        OnPropertyChanged(nameof(CanBuyExpert));
        OnPropertyChanged(nameof(BuyExpertLabel));
    }
}
