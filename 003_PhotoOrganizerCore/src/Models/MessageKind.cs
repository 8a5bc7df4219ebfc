/*
 * Categorizes app messages with explicit values 0 through 7, so a new kind must take an unused
 * number to leave existing ones intact.
 */
namespace PhotoOrganizer.Core.Models;

public enum MessageKind
{
    Generic = 0,
    Library = 1,
    Sync = 2,
    Device = 3,
    Update = 4,
    Organize = 5,
    Trial = 6,
    /// <summary>Import summary.</summary>
    Import = 7,
}
