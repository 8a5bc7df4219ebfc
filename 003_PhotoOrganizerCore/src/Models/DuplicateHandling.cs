/*
 * Decides what to do when a file already exists at the target: ask (0), overwrite (1) or skip (2).
 */
namespace PhotoOrganizer.Core.Models;

public enum DuplicateHandling
{
    Ask = 0,
    Overwrite = 1,
    Skip = 2,
}
