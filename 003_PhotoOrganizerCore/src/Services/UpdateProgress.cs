/*
 * Carries one update progress report: its stage, a percentage and a message for the listener.
 */
using PhotoOrganizer.Core.Services;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Progress information for update operations
/// </summary>
public class UpdateProgress
{
    public UpdateStage Stage { get; set; }
    public int Percentage { get; set; }
    public string Message { get; set; } = string.Empty;
}
