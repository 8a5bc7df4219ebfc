/*
 * States of the Import page: copy or move, the run's status, and what a source row holds.
 */
namespace PhotoCleaner.Avalonia.ViewModels;

public enum ImportMode
{
    Copy,
    Move,
}

public enum ImportRunStatus
{
    Idle,
    Running,
    Done,
}

public enum ImportSourceKind
{
    Folder,
    LooseFiles,
}
