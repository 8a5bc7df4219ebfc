namespace PhotoCleaner.Shared.Security;

/// <summary>
/// Interface for application attestation services
/// </summary>
public interface IAppAttestationService
{
    /// <summary>
    /// Generate a secure attestation token
    /// </summary>
    string GenerateAttestationToken();
}
