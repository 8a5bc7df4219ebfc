/*
 * Progress snapshot for one imported file: its name, source path, relative destination, its
 * position Processed out of Total, and whether it was a duplicate.
 */
namespace PhotoOrganizer.Core.Models;

public class ImportFileProgress
{
    public string FileName { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string DestinationRelativePath { get; set; } = string.Empty;
    public int Processed { get; set; }
    public int Total { get; set; }
    public bool IsDuplicate { get; set; }
}
