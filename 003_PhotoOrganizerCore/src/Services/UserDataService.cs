/*
 * Stores the user's session data in session.pxf under the application data directory and moves
 * older files into it. Load, save and clear share one static semaphore, so only one of them
 * touches the files at a time across all instances in the process. Loading prefers the current
 * file. Otherwise it reads the first legacy file that exists and, under the same semaphore,
 * rewrites it as the current file and deletes the legacy one. Clearing removes every known file,
 * and the existence check runs without the semaphore.
 */
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Service for managing user data persistence
/// </summary>
public class UserDataService : IUserDataService
{
    /// <summary>
    /// Static with a count of 1, so even separate instances exclude each other.
    /// </summary>
    private static readonly SemaphoreSlim FileSemaphore = new SemaphoreSlim(1, 1);
    private readonly ILogger<UserDataService> _logger;
    private readonly string _appDataFolder;
    private readonly string _userDataFilePath;
    private readonly string[] _legacyUserDataFilePaths;
    private readonly IRootPcdtFileService _pcdtFileService;

    /// <summary>
    /// Initializes a new instance of the UserDataService class
    /// </summary>
    public UserDataService(
        ILogger<UserDataService> logger,
        IApplicationDataPathProvider pathProvider,
        IRootPcdtFileService pcdtFileService = null)
    {
        _logger = logger;

        _appDataFolder = pathProvider.ApplicationDataDirectory;
        // When no service is passed, a RootPcdtFileService is created here.
        _pcdtFileService = pcdtFileService ?? new RootPcdtFileService();
        _userDataFilePath = pathProvider.GetApplicationDataSubPath("session.pxf");
        
        // Legacy paths for migration from previous builds
        _legacyUserDataFilePaths = new[]
        {
            pathProvider.GetApplicationDataSubPath("user.pxf"),
            pathProvider.GetApplicationDataSubPath("user.snapstats")
        };
    }

    /// <summary>
    /// Loads user data from local storage
    /// </summary>
    /// <returns>User data if found, null otherwise</returns>
    public async Task<UserData?> LoadUserDataAsync()
    {
        await FileSemaphore.WaitAsync();
        try
        {
            // Try the current session file first, then fall back to the legacy user
            // file so that data written by previous builds is still picked up.
            UserData? userData;
            string foundPath;

            if (File.Exists(_userDataFilePath))
            {
                foundPath = _userDataFilePath;
                // The current file is read with the session format.
                userData = await _pcdtFileService.ReadAsync<UserData>(foundPath, RootPcdtFileConstants.FileType.UserSession);
            }
            else
            {
                // Legacy files are tried in array order, so user.pxf wins over user.snapstats when
                // both exist; they are read without a format argument.
                foundPath = _legacyUserDataFilePaths.FirstOrDefault(File.Exists);

                if (foundPath == null)
                {
                    _logger.LogDebug("User data file not found at {FilePath}", _userDataFilePath);
                    return null;
                }

                userData = await _pcdtFileService.ReadAsync<UserData>(foundPath);

                // Read from a legacy file: migrate it to the current session file
                if (userData != null)
                {
                    // Migration runs while the semaphore is still held, so no save or clear can
                    // interleave with it. A null read skips migration and leaves the legacy file
                    // in place.
                    await MigrateLegacyFileAsync(foundPath, userData);
                }
            }

            if (userData != null)
            {
                _logger.LogInformation("User data loaded successfully from {FilePath}", foundPath);
            }
            // A null read from the current file returns null without an information log.
            return userData;
        }
        catch (Exception ex)
        {
            // Any read failure is logged against the current path, even when a legacy file was
            // being read, and is reported as null rather than thrown.
            _logger.LogError(ex, "Failed to load user data from {FilePath}", _userDataFilePath);
            return null;
        }
        finally
        {
            FileSemaphore.Release();
        }
    }

    /// <summary>
    /// Saves user data to local storage
    /// </summary>
    /// <param name="userData">User data to save</param>
    public async Task SaveUserDataAsync(UserData userData)
    {
        await FileSemaphore.WaitAsync();
        try
        {
            // Ensure directory exists
            Directory.CreateDirectory(_appDataFolder);
            // The caller's object is changed: LastUpdated is stamped with the UTC time before
            // writing, so the saved copy and the caller's copy agree.
            _logger.LogDebug("Ensured directory exists: {Directory}", _appDataFolder);
            
            // Update last modified time
            userData.LastUpdated = DateTime.UtcNow;
            
            // Write to file
            await _pcdtFileService.WriteAsync(_userDataFilePath, RootPcdtFileConstants.FileType.UserSession, userData);
            
            _logger.LogInformation("User data saved successfully to {FilePath}", _userDataFilePath);
        }
        catch (Exception ex)
        {
            // Unlike loading, save errors are logged and then rethrown to the caller. This
            // includes a null userData, which fails at the LastUpdated assignment.
            _logger.LogError(ex, "Failed to save user data to {FilePath}", _userDataFilePath);
            throw;
        }
        finally
        {
            FileSemaphore.Release();
        }
    }

    /// <summary>
    /// Clears user data from local storage
    /// </summary>
    public async Task ClearUserDataAsync()
    {
        await FileSemaphore.WaitAsync();
        try
        {
            // Remove both the current session file and any legacy user file
            foreach (var path in _legacyUserDataFilePaths.Append(_userDataFilePath))
            {
                if (File.Exists(path))
                {
                    // Files are deleted one at a time, legacy ones first. A failure stops the
                    // loop, leaving any remaining files, and is rethrown after logging.
                    await Task.Run(() => File.Delete(path));
                    _logger.LogInformation("User data cleared from {FilePath}", path);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear user data from {FilePath}", _userDataFilePath);
            throw;
        }
        finally
        {
            FileSemaphore.Release();
        }
    }

    /// <summary>
    /// Checks if user data file exists
    /// </summary>
    /// <returns>True if user data file exists, false otherwise</returns>
    public Task<bool> UserDataExistsAsync()
    {
        // Runs without the semaphore, so it can observe a file that a concurrent save, clear or
        // migration is in the middle of creating or deleting.
        return Task.FromResult(
            File.Exists(_userDataFilePath) ||
            _legacyUserDataFilePaths.Any(File.Exists));
    }

    /// <summary>
    /// Migrates user data from a legacy file: writes it in the session format at
    /// the current session file path then removes the legacy file.
    /// </summary>
    private async Task MigrateLegacyFileAsync(string legacyPath, UserData userData)
    {
        try
        {
            Directory.CreateDirectory(_appDataFolder);

            // Written before the legacy file is deleted. If the write fails, the legacy file stays
            // and is read again later. If only the delete fails, the current file already exists
            // and is preferred from then on.
            await _pcdtFileService.WriteAsync(_userDataFilePath, RootPcdtFileConstants.FileType.UserSession, userData);
            File.Delete(legacyPath);

            _logger.LogInformation(
                "Migrated user data from {LegacyPath} to {FilePath}",
                legacyPath,
                _userDataFilePath);
        }
        catch (Exception ex)
        {
            // Migration is best effort, the legacy file is read again at next startup
            _logger.LogWarning(ex, "Failed to migrate legacy user data file {LegacyPath}", legacyPath);
        }
    }
}
