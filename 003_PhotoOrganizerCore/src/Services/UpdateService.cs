/*
 * Checks a configured endpoint for the latest release and installs it when it is newer than the
 * running build. GetLatestVersionAsync and UpdateApplicationAsync each download the endpoint's
 * JSON and deserialize it into UpdateInfo. UpdateApplicationAsync then compares the advertised
 * version with the informational version from IAppVersionService. If it is newer, it hands the
 * MSIX URL to the installer or opens the App Installer URL through the shell. Progress and
 * failures go to IProgress rather than being thrown. NewVersion is set only by
 * UpdateApplicationAsync.
 */
using System.Net.Http;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Options;
using PhotoCleaner.Shared.Configuration;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Service for checking and downloading software updates
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly IAppVersionService _appVersionService;
    private readonly ResolvedUrl _updateUrl;
    private readonly IMsixInstaller _msixInstaller;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The version advertised by the latest successful update check.
    /// </summary>
    /// <remarks>
    /// This property preserves the original API value exactly as returned by the
    /// update endpoint.
    /// </remarks>
    public string NewVersion { get; private set; }

    /// <summary>
    /// Initializes a new instance of the UpdateService class
    /// </summary>
    /// <param name="apiEndpointsOptions">API endpoint configuration</param>
    /// <param name="appVersionService">App version service</param>
    /// <param name="msixInstaller">MSIX installer (optional)</param>
    public UpdateService(IOptions<ApiEndpointsOptions> apiEndpointsOptions, IAppVersionService appVersionService, HttpClient httpClient, IMsixInstaller msixInstaller = null)
    {
        _appVersionService = appVersionService ?? throw new ArgumentNullException(nameof(appVersionService));
        if (apiEndpointsOptions == null) throw new ArgumentNullException(nameof(apiEndpointsOptions));
        // The endpoint is read once here, so option changes after construction are not seen.
        _updateUrl = apiEndpointsOptions.Value.UpdateCheck;
        // May be null, in which case UpdateApplicationAsync skips the MSIX route.
        _msixInstaller = msixInstaller;

        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Checks for updates
    /// </summary>
    /// <returns>True if an update is available</returns>
    public async Task<bool> CheckForUpdatesAsync()
    {
        // Delegates to the overload below with showMessages true.
        return await CheckForUpdatesAsync(true);
    }

    /// <summary>
    /// Gets the latest version information
    /// </summary>
    /// <returns>Latest version info or null if check fails</returns>
    public async Task<UpdateInfo?> GetLatestVersionAsync()
    {
        try
        {
            // Any failure of the request or of the JSON parse is caught below and yields null; a
            // body of JSON null also yields null.
            var jsonResponse = await _httpClient.GetStringAsync(_updateUrl);
            // Case-insensitive matching also accepts names that differ in case from the
            // JsonPropertyName attributes, such as "MsixUrl" for "msixUrl".
            var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return updateInfo;
        }
        catch (Exception ex)
        {
            // Log the error but don't show to user - just return null
            System.Diagnostics.Debug.WriteLine($"Get latest version failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Downloads and installs the latest version
    /// </summary>
    /// <param name="progress">Progress callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if update was downloaded successfully</returns>
    public async Task<bool> UpdateApplicationAsync(IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // An unconfigured endpoint is reported as an error before any request is made.
            if (string.IsNullOrEmpty(_updateUrl))
            {
                progress?.Report(new UpdateProgress { Stage = UpdateStage.Error, Percentage = 0, Message = "Update URL not configured" });
                return false;
            }

            // Get update information
            var jsonResponse = await _httpClient.GetStringAsync(_updateUrl, cancellationToken);
            var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            
            // Recorded before the comparison, so NewVersion holds the advertised version even when
            // nothing is installed. It is null when the body was JSON null.
            NewVersion = updateInfo?.Version;

            var currentVersion = _appVersionService.GetInformationalVersion();
            // For example, advertised "1.5.0" against current "1.4.2+abc" is newer. Equal or
            // unparsable versions end here with "up to date" and false.
            if (updateInfo == null || !IsNewerVersion(updateInfo.Version, currentVersion))
            {
                progress?.Report(new UpdateProgress { Stage = UpdateStage.Complete, Percentage = 100, Message = "Application is up to date" });
                return false;
            }
            else
            {
                // Try MSIX silent installation first (preferred method)
                if (!string.IsNullOrEmpty(updateInfo.MsixUrl) && _msixInstaller != null)
                {
                    // Chosen whenever an MSIX URL and an installer are both present. The installer
                    // receives the same progress and token, and its result is returned as is.
                    progress?.Report(new UpdateProgress { Stage = UpdateStage.Downloading, Percentage = 0, Message = "Starting MSIX installation..." });
                    
                    return await _msixInstaller.InstallMsixSilentlyAsync(updateInfo.MsixUrl, progress, cancellationToken);
                }
                else if (IsWebUrl(updateInfo.AppInstallerUrl))
                {
                    // Fallback to AppInstaller URL (legacy method)
                    progress?.Report(new UpdateProgress { Stage = UpdateStage.Downloading, Percentage = 50, Message = "Opening AppInstaller..." });
                    // Only an absolute http or https URL reaches this point, so the shell opens a
                    // web address with its default handler rather than running a local file.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = updateInfo.AppInstallerUrl,
                        UseShellExecute = true
                    });
                    
                    // Wait a moment for the installer to start
                    await Task.Delay(3000, cancellationToken);
                    
                    // True here means the installer was opened, not that the update finished.
                    progress?.Report(new UpdateProgress { Stage = UpdateStage.Complete, Percentage = 100, Message = "Update installer opened. Please follow the prompts." });
                    return true;
                }
                else
                {
                    // No update URL available
                    progress?.Report(new UpdateProgress { Stage = UpdateStage.Error, Percentage = 0, Message = "No update URL available" });
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether from the request, the JSON parse, the MSIX installer or
            // Process.Start, becomes an Error report and false; nothing is rethrown.
            progress?.Report(new UpdateProgress { Stage = UpdateStage.Error, Percentage = 0, Message = $"Update failed: {ex.Message}" });
            return false;
        }
    }

    /// <summary>
    /// Checks for updates and shows appropriate messages
    /// </summary>
    /// <param name="showMessages">Whether to show UI messages</param>
    /// <returns>True if update is available</returns>
    public async Task<bool> CheckForUpdatesAsync(bool showMessages = true)
    {
        var info = await GetLatestVersionAsync();
        // The result is true only when latest-version info was retrieved and its version is
        // newer than the running build.
        return info != null && IsNewerVersion(info.Version, _appVersionService.GetInformationalVersion());
    }

    /// <summary>
    /// Determines whether the value is an absolute HTTP or HTTPS URL.
    /// </summary>
    /// <param name="url">The URL returned by the endpoint.</param>
    /// <returns>True when the value is an absolute web URL.</returns>
    private static bool IsWebUrl(string url)
    {
        // Rejects empty values, relative paths and absolute URIs whose scheme is anything other
        // than http or https, such as a file path or an ftp address.
        return !string.IsNullOrEmpty(url) &&
               Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    /// <summary>
    /// Determines whether the advertised version is newer than the running version.
    /// </summary>
    /// <param name="newVersion">The advertised version returned by the endpoint.</param>
    /// <param name="currentVersion">The current informational version.</param>
    /// <returns>True when the advertised version is newer.</returns>
    private bool IsNewerVersion(string newVersion, string currentVersion)
    {
        if (string.IsNullOrEmpty(newVersion) || string.IsNullOrEmpty(currentVersion))
        {
            return false;
        }

        // Drops build metadata after '+', so "1.4.2+abc123" becomes "1.4.2" and Version.TryParse
        // can read it. The advertised version is parsed as given.
        var normalizedCurrentVersion = currentVersion.Split('+')[0];

        // Version.TryParse needs two to four numeric parts, so a value such as "1.5.0-beta" fails
        // and counts as not newer. Equal versions also return false.
        return Version.TryParse(newVersion, out var advertisedVersion) &&
               Version.TryParse(normalizedCurrentVersion, out var currentAssemblyVersion) &&
               advertisedVersion > currentAssemblyVersion;
    }
}
