namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Service for installing MSIX packages
/// </summary>
public interface IMsixInstaller
{
    /// <summary>
    /// Downloads and installs MSIX package silently
    /// </summary>
    /// <param name="msixUrl">URL to download the MSIX package from</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if installation succeeded</returns>
    Task<bool> InstallMsixSilentlyAsync(string msixUrl, IProgress<UpdateProgress>? progress = null, System.Threading.CancellationToken cancellationToken = default);
}
