/*
 * Request for a background copy from a source to a target directory. Unset properties default to a
 * new 32-hex-digit JobId, skipping duplicates, generating reports, the current UTC time, "desktop"
 * as requester and sequential processing.
 */
namespace PhotoOrganizer.Core.Models;

public sealed class AgentJob
{
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");
    public string SourceDirectory { get; set; } = string.Empty;
    public string TargetDirectory { get; set; } = string.Empty;
    public DuplicateHandling DuplicateHandling { get; set; } = DuplicateHandling.Skip;
    public CopyVerificationLevel VerificationLevel { get; set; }
    public ImportMediaFilter MediaFilter { get; set; }
    public bool GenerateReports { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string RequestedBy { get; set; } = "desktop";

    // Speed options
    public bool UseParallelProcessing { get; set; }
}
