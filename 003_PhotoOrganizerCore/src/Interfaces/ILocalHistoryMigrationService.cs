/*
 * Runs a single migration of local history under a base directory.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface ILocalHistoryMigrationService
{
    void Migrate(string baseDirectory);
}
