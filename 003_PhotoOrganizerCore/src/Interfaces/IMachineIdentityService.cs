namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Service interface for machine identification operations
/// </summary>
public interface IMachineIdentityService
{
    /// <summary>
    /// Gets the MachineGuid of this machine
    /// </summary>
    /// <returns>MachineGuid string or null if not available</returns>
    string? GetMachineGuid();
}
