/*
 * Records whether a message came from the app (0) or was fetched online (1).
 */
namespace PhotoOrganizer.Core.Models;

public enum MessageSource
{
    App = 0,
    Online = 1
}
