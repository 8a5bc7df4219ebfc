/*
 * Progress snapshot for one job, carrying the JobId and directories also found on AgentJob. Apart
 * from empty strings nothing is defaulted, so state, counts and times are whatever the producer
 * sets; ErrorMessage and CompletedUtc may be null.
 */
namespace PhotoOrganizer.Core.Models;

public sealed class AgentJobStatus
{
    public string JobId { get; set; } = string.Empty;
    public AgentJobState State { get; set; }
    public double ProgressPercentage { get; set; }
    public int CurrentBatch { get; set; }
    public int ActualFilesProcessed { get; set; }
    public int ActualTotalFiles { get; set; }
    public string SourceDirectory { get; set; } = string.Empty;
    public string TargetDirectory { get; set; } = string.Empty;
    public string CurrentFile { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
}
