/*
 * Builds a JWT string from a version and a machine id that expires after expireMinutes, five by
 * default.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface IJwtTokenService
{
    string GenerateToken(string version, string machineId, int expireMinutes = 5);
}
