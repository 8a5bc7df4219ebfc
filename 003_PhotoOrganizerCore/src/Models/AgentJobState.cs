/*
 * Lists the states of a background agent job; explicit values keep each stored number tied to its
 * state even if members are reordered.
 */
namespace PhotoOrganizer.Core.Models;

public enum AgentJobState
{
    Queued = 0,
    Running = 1,
    Paused = 2,
    Completed = 3,
    Failed = 4,
    Canceled = 5,
}
