/*
 * Lets the app drag its own files out to other programs. CreateFileDropAsync first turns paths
 * into storage files inside a DataObject. DoFileDragDropAsync then runs the drag with that
 * DataObject and keeps the shared static DragOutInProgress flag true until the drag ends, so
 * window drop handlers can ignore it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Initiates an outgoing file drag from the desktop app via <see cref="DragDrop.DoDragDrop"/>.
/// The <see cref="DragOutInProgress"/> flag lets window-level handlers skip their own drop
/// capture while a drag-out is running.
/// </summary>
public static class FileDragOutHelper
{
    /// <summary>File-drag distance-threshold (Windows shell feel, ~6 px).</summary>
    public const double DragThreshold = 6.0;

    /// <summary>
    /// Static, so every window shares one value; only DoFileDragDropAsync sets it, to true before
    /// the drag and back to false after.
    /// </summary>
    public static bool DragOutInProgress { get; private set; }

    /// <summary>
    /// Wraps <see cref="DragDrop.DoDragDrop"/> with the <see cref="DragOutInProgress"/> guard.
    /// The flag is reset in a finally block so a cancelled or failed drag doesn't leave the
    /// window-level drop capture permanently disabled.
    /// </summary>
    public static async Task DoFileDragDropAsync(PointerEventArgs triggerEvent, DataObject data)
    {
        DragOutInProgress = true;
        try
        {
            // Copy is the only effect offered, and the await lasts until the drag ends, so the
            // flag stays true for the whole drag.
            await DragDrop.DoDragDrop(triggerEvent, data, DragDropEffects.Copy);
        }
        finally
        {
            DragOutInProgress = false;
        }
    }

    /// <summary>
    /// Builds a <see cref="DataObject"/> with the given file paths resolved to
    /// <see cref="IStorageFile"/> instances via <see cref="IStorageProvider.TryGetFileFromPathAsync"/>.
    /// Returns null when there is no storage provider or no file could be resolved.
    /// </summary>
    public static async Task<DataObject?> CreateFileDropAsync(TopLevel? top, IReadOnlyList<string> filePaths)
    {
        var provider = top?.StorageProvider;
        if (provider == null || filePaths.Count == 0) return null;

        var files = new List<IStorageItem>();
        foreach (var path in filePaths)
        {
            // Each path must be in a form Uri accepts, such as an absolute path; a path the
            // provider can't resolve is left out rather than raising an error.
            var file = await provider.TryGetFileFromPathAsync(new Uri(path));
            if (file != null) files.Add(file);
        }

        if (files.Count == 0) return null;

        var data = new DataObject();
        data.Set(DataFormats.Files, files);
        return data;
    }
}
