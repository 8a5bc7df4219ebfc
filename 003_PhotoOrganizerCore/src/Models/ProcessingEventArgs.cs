/*
 * Event arguments and results raised by the Core services: organize progress and completion, the
 * file watcher's progress and ready files, import completion, inter-library transfer results and
 * the fraud-detection flags. Plain carriers; ProgressPercentage is the one derived value.
 */
namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Progress of an organize run. TotalFiles is a fixed 100 and ProcessedFiles the percentage;
/// ActualFilesProcessed and ActualTotalFiles carry the real counts, CurrentBatch the phase.
/// </summary>
public class ProgressEventArgs : EventArgs
{
    public int TotalFiles { get; set; }
    public int ProcessedFiles { get; set; }
    public int ActualFilesProcessed { get; set; }
    public int ActualTotalFiles { get; set; }
    public int CurrentBatch { get; set; }
    public int TotalBatches { get; set; }
    public int DuplicateCount { get; set; }
    public int ErrorCount { get; set; }
    public string CurrentFile { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public long BytesProcessed { get; set; }
    public string? CurrentFileSourcePath { get; set; }
    public string? CurrentFileDestinationFolder { get; set; }
    public DateTime? CurrentFileDateTaken { get; set; }
    public bool CurrentFileIsDuplicate { get; set; }

    /// <summary>ProcessedFiles as a share of TotalFiles, from 0 to 100.</summary>
    public double ProgressPercentage => TotalFiles > 0 ? ProcessedFiles * 100.0 / TotalFiles : 0;
}

public class ProcessingCompletedEventArgs(ProcessingHistory history, bool canceled) : EventArgs
{
    public ProcessingHistory History { get; } = history;
    public bool Canceled { get; } = canceled;
}

public class ProgressUpdateEventArgs(int processedItems, int totalItems) : EventArgs
{
    public int ProcessedItems { get; } = processedItems;
    public int TotalItems { get; } = totalItems;
    public double ProgressPercentage => TotalItems > 0 ? ProcessedItems * 100.0 / TotalItems : 0;
}

public class FileReadyEventArgs(string filePath, string content) : EventArgs
{
    public string FilePath { get; } = filePath;
    public string Content { get; } = content;
}

public class ImportCompletedEventArgs(ImportRunResult result, string targetLibraryPath) : EventArgs
{
    public ImportRunResult Result { get; } = result;
    public string TargetLibraryPath { get; } = targetLibraryPath;
}

public class LibraryTransferResult
{
    public List<string> SucceededSourcePaths { get; } = new();
    public List<string> FailedSourcePaths { get; } = new();
    public List<string> ErrorMessages { get; } = new();
}

public class FraudDetectionState
{
    public bool StatisticsFileMissing { get; set; }
    public bool RegistryKeyDeleted { get; set; }
    public bool FraudDetected { get; set; }
    public long FraudPhotosFromRegistry { get; set; }
}
