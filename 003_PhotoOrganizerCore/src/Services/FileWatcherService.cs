/*
 * Watches one file through a FileSystemWatcher on its directory, and reads the file's whole text
 * whenever it is created, changed or already present at start. Each read raises FileReady with
 * that text. Progress counts stored by ReportProgress are shown as the Progress percentage and
 * raised as ProgressUpdated events. Both events are posted through the synchronization context
 * captured at construction, so handlers run there and not on the watcher's thread. StartWatching
 * replaces any earlier watcher, and StopWatching or Dispose detaches it.
 */
using System;
using System.IO;
using System.Threading;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Provides functionality for watching file changes and reporting progress.
/// </summary>
public class FileWatcherService : IFileWatcherService
{
    /// <summary>
    /// Null until StartWatching succeeds and again after StopWatching, which is what IsWatching
    /// tests.
    /// </summary>
    private FileSystemWatcher _fileWatcher;
    private readonly SynchronizationContext _synchronizationContext;
    private readonly IFeatureGateService? _featureGateService;
    private string? _filePath;
    private int _processedItems;
    /// <summary>
    /// Last counts passed to ReportProgress: 3 of 12 gives a Progress of 25, and a total of 0 gives
    /// 0 rather than dividing by zero.
    /// </summary>
    private int _totalItems;
    private bool _isDisposed;

    /// <summary>
    /// Occurs when a file is ready for processing.
    /// </summary>
    public event EventHandler<FileReadyEventArgs>? FileReady;

    /// <summary>
    /// Occurs when the progress is updated.
    /// </summary>
    public event EventHandler<ProgressUpdateEventArgs>? ProgressUpdated;

    /// <inheritdoc />
    public bool IsWatching => _fileWatcher != null && _fileWatcher.EnableRaisingEvents;

    /// <inheritdoc />
    public string? CurrentFilePath => _filePath;

    /// <inheritdoc />
    public double Progress => _totalItems > 0 ? (_processedItems / (double)_totalItems) * 100 : 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileWatcherService"/> class.
    /// </summary>
    public FileWatcherService(IFeatureGateService? featureGateService = null)
    {
        _featureGateService = featureGateService;
        // Captured here, so events reach the context of the constructing thread, such as a UI
        // thread. With none, the default context posts handlers to the thread pool.
        _synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    /// <inheritdoc />
    public void StartWatching(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentException("File path cannot be empty", nameof(filePath));
        }

        // Skipped entirely when no gate service was passed to the constructor.
        _featureGateService?.Check(ProductFeature.BackgroundAgent, "true");

        // Stop any existing watching
        StopWatching();

        // Set before the directory check, so CurrentFilePath holds the new path even when that
        // check throws.
        _filePath = filePath;
        var dir = Path.GetDirectoryName(filePath)!;
        var filter = Path.GetFileName(filePath);

        // A bare file name such as photo.jpg yields an empty directory, which fails this check.
        if (!Directory.Exists(dir))
        {
            throw new DirectoryNotFoundException($"Directory not found: {dir}");
        }

        // Create and configure the file watcher
        _fileWatcher = new FileSystemWatcher(dir, filter)
        {
            NotifyFilter = NotifyFilters.Size | 
                          NotifyFilters.LastWrite | 
                          NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };

        _fileWatcher.Changed += OnFileChanged;
        _fileWatcher.Created += OnFileChanged;

        // Check if the file already exists
        if (File.Exists(filePath))
        {
            // Reads an existing file at once, because the watcher only reports later changes.
            CheckFileReady(filePath);
        }
    }

    /// <inheritdoc />
    public void StopWatching()
    {
        if (_fileWatcher != null)
        {
            // Handlers are detached before disposal, so no pending change reaches OnFileChanged
            // after stopping.
            _fileWatcher.Changed -= OnFileChanged;
            _fileWatcher.Created -= OnFileChanged;
            _fileWatcher.EnableRaisingEvents = false;
            _fileWatcher.Dispose();
            _fileWatcher = null;
        }
    }

    /// <inheritdoc />
    public void ReportProgress(int processedItems, int totalItems)
    {
        if (processedItems < 0)
        {
            throw new ArgumentException("Processed items cannot be negative", nameof(processedItems));
        }

        if (totalItems < 0)
        {
            throw new ArgumentException("Total items cannot be negative", nameof(totalItems));
        }
        
        // Stored before posting, so Progress already reflects the new counts before any handler
        // runs.
        _processedItems = processedItems;
        _totalItems = totalItems;

        var progressArgs = new ProgressUpdateEventArgs(processedItems, totalItems);
        _synchronizationContext.Post(_ =>
        {
            ProgressUpdated?.Invoke(this, progressArgs);
        }, null);
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        // Small delay to ensure file is accessible
        Thread.Sleep(500);
        if (!ReferenceEquals(sender, Volatile.Read(ref _fileWatcher)))
        {
            return;
        }
        // Runs on the watcher's callback thread after the pause. One save can raise several
        // Changed events, and each one reads the file again.
        CheckFileReady(e.FullPath);
    }

    private void CheckFileReady(string filePath)
    {
        // Only IOException, such as a file still locked by its writer, is swallowed, which leaves
        // the next change event to retry. Other exceptions propagate.
        try
        {
            // FileShare.ReadWrite lets the read succeed while another process still holds the file
            // open for writing.
            using var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fileStream);
            var content = reader.ReadToEnd();

            var args = new FileReadyEventArgs(filePath, content);
            _synchronizationContext.Post(_ =>
            {
                FileReady?.Invoke(this, args);
            }, null);

            // Reports the current total as fully processed, so Progress becomes 100 when a total
            // is set and stays 0 when it is 0.
            ReportProgress(_totalItems, _totalItems);
        }
        catch (IOException) { }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Guarded by _isDisposed, so repeated calls stop watching only once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                StopWatching();
            }

            _isDisposed = true;
        }
    }
}
