/*
 * Sorts import candidates into media to stage and skipped files, reading size and write time and
 * decoding up to three preview images. DroppedPaths reads the local paths a drag carries, and
 * EnumerateFolderAsync flattens a dropped folder into file paths on a background thread. Those
 * paths, or picked ones, then go to Classify, which runs synchronously on its caller and asks the
 * media processor which paths are media and which are videos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

using PhotoCleaner.Avalonia.Models;
using PhotoCleaner.Avalonia.ViewModels;

using PhotoOrganizer.Core.Interfaces;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// Classifies dropped/picked import paths into media-vs-skipped buckets and builds first-three
/// thumbnails.
/// </summary>
public static class ImportFileClassifier
{
    // Common junk files — skipped and intentionally left UNCOUNTED, unlike other
    // non-media, which the summary reports by extension.
    private static readonly HashSet<string> JunkFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "thumbs.db",
        "desktop.ini"
    };

    /// <summary>
    /// Enumerates <paramref name="path"/> recursively on a background thread. Only path strings
    /// are materialised — no metadata reads. An unreadable folder yields an empty list.
    /// </summary>
    public static Task<IReadOnlyList<string>> EnumerateFolderAsync(string path)
    {
        return Task.Run<IReadOnlyList<string>>(() =>
        {
            try
            {
                // ToList sits inside the try, so errors thrown while the lazy enumeration walks
                // subfolders are caught too; any such error yields an empty list for the whole
                // folder.
                return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToList();
            }
            catch
            {
                // Unreadable folder (denied / disappeared) — silent best-effort.
                return new List<string>();
            }
        });
    }

    /// <summary>
    /// Local paths of the files and folders a drag carries; items with no local path are left out.
    /// </summary>
    public static IReadOnlyList<string> DroppedPaths(IDataObject data) =>
        (data.GetFiles() ?? Enumerable.Empty<IStorageItem>())
            .Select(item => item.TryGetLocalPath())
            .OfType<string>()
            .ToList();

    /// <summary>
    /// Classification: filter + metadata + thumbnails in one pass, returning ready-to-push
    /// <see cref="ImportStagedFile"/>s. Hidden files and OS junk are dropped here.
    /// </summary>
    public static ImportClassifyResult Classify(
        IReadOnlyList<string> paths, IMediaProcessor mediaProcessor)
    {
        var staged = new List<ImportStagedFile>();
        // Case-insensitive, so "JPG" and "jpg" count in one bucket.
        var skippedByExtension = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var thumbnails = new List<Bitmap>();

        foreach (var filePath in paths)
        {
            var fileName = Path.GetFileName(filePath);
            // Names starting with a dot and the junk names are neither staged nor counted.
            if (fileName.StartsWith('.') || JunkFileNames.Contains(fileName)) continue;

            if (!mediaProcessor.IsMedia(filePath))
            {
                // "notes.txt" gives "txt", and a name with no extension becomes "?";
                // GetValueOrDefault gives 0 for a new key, so the first hit stores 1.
                var ext = Path.GetExtension(filePath).TrimStart('.');
                if (ext.Length == 0) ext = "?";
                skippedByExtension[ext] = skippedByExtension.GetValueOrDefault(ext) + 1;
                continue;
            }

            // These fallbacks stay when FileInfo fails: size 0 and the current UTC time.
            var size = 0L;
            var modified = DateTime.UtcNow;
            try
            {
                var info = new FileInfo(filePath);
                size = info.Length;
                modified = info.LastWriteTimeUtc;
            }
            catch
            {
                // File-info read failed (rare: file disappeared mid-scan); keep the row with
                // zeroed size and now() timestamp rather than dropping it.
            }

            var isVideo = mediaProcessor.IsVideo(filePath);
            staged.Add(new ImportStagedFile(filePath, size, modified, isVideo));

            // First three images supply the thumbnails — videos are skipped.
            if (!isVideo && thumbnails.Count < 3)
            {
                // Thumbnails follow input order, not the sorted order below; a null result takes
                // no slot, so a later image is tried instead.
                var thumb = ReceivedPhotoItem.CreateThumbnail(filePath, null);
                if (thumb != null)
                    thumbnails.Add(thumb);
            }
        }

        // Sort the entire staged list by modification time, oldest first.
        staged.Sort(static (a, b) => a.ModifiedUtc.CompareTo(b.ModifiedUtc));

        // SkippedCount covers every counted file, but at most six extension names are passed on;
        // List.Sort is not stable, so files with equal timestamps can come out in any order.
        return new ImportClassifyResult(
            staged,
            skippedByExtension.Values.Sum(),
            skippedByExtension.Keys.Take(6).ToList(),
            thumbnails);
    }
}

/// <summary>Classification result for <see cref="ImportFileClassifier.Classify"/>.</summary>
public sealed record ImportClassifyResult(
    IReadOnlyList<ImportStagedFile> Files,
    int SkippedCount,
    IReadOnlyList<string> SkippedExtensions,
    IReadOnlyList<Bitmap> Thumbnails);
