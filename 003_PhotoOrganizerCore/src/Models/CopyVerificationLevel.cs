/*
 * Chooses between a size-only check of a copy (0) and a full check (1).
 */
namespace PhotoOrganizer.Core.Models;

public enum CopyVerificationLevel
{
    None = -1, // no check; the entitlement gate in CleanProcessor compares against it
    SizeOnly = 0,
    Full = 1,
}
