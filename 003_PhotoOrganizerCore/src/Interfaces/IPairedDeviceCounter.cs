/*
 * Exposes a single call that returns the paired device count.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface IPairedDeviceCounter
{
    int GetPairedDeviceCount();
}
