/*
 * Chooses between a size-only check of a copy (0) and a full check (1).
 */
namespace PhotoOrganizer.Core.Models;

public enum CopyVerificationLevel
{
    SizeOnly = 0,
    Full = 1,
}
