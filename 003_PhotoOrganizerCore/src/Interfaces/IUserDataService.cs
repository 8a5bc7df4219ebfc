/*
 * Loads, saves, clears and checks for the single UserData record, all asynchronously; the load may
 * return null.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IUserDataService
{
    Task<UserData?> LoadUserDataAsync();
    Task SaveUserDataAsync(UserData userData);
    Task ClearUserDataAsync();
    Task<bool> UserDataExistsAsync();
}
