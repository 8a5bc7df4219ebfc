namespace PhotoCleaner.Shared.Security
{
    /// <summary>
    /// Interface for service for generating App Attestation tokens.
    /// </summary>
    public interface IAppAttestationService
    {
        /// <summary>
        /// Generates and returns an App Attestation token.
        /// </summary>
        /// <returns>App Attestation token.</returns>
        string GenerateAttestationToken();
    }
}
