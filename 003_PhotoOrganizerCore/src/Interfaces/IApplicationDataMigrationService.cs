/*
 * Runs the one-time move of user data from the legacy application data folder to the current one.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface IApplicationDataMigrationService
{
    /// <summary>
    /// Migrates the legacy folder's data unless the migration marker shows it was already done.
    /// </summary>
    void MigrateIfNeeded();
}
