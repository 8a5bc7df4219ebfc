/*
 * Copies media files into a destination while building an in-memory VirtualDirectory tree of where
 * each file was placed, then renders that tree as Markdown or CSV reports. There are three copy
 * entry points. One copies MediaFile items one at a time into year, month and day folders. One
 * copies photos whose day folder is already chosen, running several copies in parallel. The pool
 * one picks collision-free names in a sequential pass and then copies in parallel. Every copy sets
 * file times, checks size (or every byte at Full level), records results in ProcessingHistory and
 * may queue a thumbnail. The report methods only walk the tree that an organize method returned.
 */
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Apart from the optional thumbnail queue, all state for a run lives in locals of each organize
/// call, so one instance can serve several runs.
/// </summary>
public class DateBasedDirectoryOrganizer : IDirectoryOrganizer
{
    // Optional: when provided, each organized file is queued for thumbnail generation.
    private readonly IThumbnailQueue? _thumbnailQueue;

    /// <summary>
    /// Chains to the queue constructor with null, so an organizer built this way never queues
    /// thumbnails.
    /// </summary>
    public DateBasedDirectoryOrganizer() : this(null) { }

    public DateBasedDirectoryOrganizer(IThumbnailQueue? thumbnailQueue)
    {
        _thumbnailQueue = thumbnailQueue;
    }

    /// <summary>
    /// Skips the enqueue when no queue was supplied or when the destination is absent, for example
    /// after a copy that failed before creating the file. Callers can therefore call it after any
    /// copy attempt.
    /// </summary>
    private void QueueThumbnail(string destFile)
    {
        if (_thumbnailQueue == null || !System.IO.File.Exists(destFile)) return;
        _thumbnailQueue.Enqueue(destFile);
    }

    /// <summary>
    /// Sequential overload that derives the year, month and day folders from each file's DateTaken.
    /// A file without DateTaken is passed over entirely: no tree entry, no copy, no progress
    /// callback and no history entry. Each dated file is added to the tree before its copy is
    /// attempted, so the tree lists it even when the copy fails.
    /// </summary>
    public async Task<VirtualDirectory> OrganizeMediaAsync(
        IEnumerable<MediaFile> mediaFiles,
        ProcessingHistory history,
        CancellationToken cancellationToken,
        Func<int, int, string, Task>? onProgress = null,
        DuplicateHandling duplicateHandling = DuplicateHandling.Skip,
        CopyVerificationLevel verificationLevel = CopyVerificationLevel.SizeOnly)
    {
        var rootDirectory = new VirtualDirectory("root");
        // Only migrate a month folder the first time it's touched in this run.
        var migratedMonths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Count() enumerates mediaFiles once and the loop below enumerates it again, so the
        // sequence must yield the same items both times.
        var total = mediaFiles.Count();
        var current = 0;

        foreach (var mediaFile in mediaFiles)
        {
            if (mediaFile.DateTaken.HasValue)
            {
                var date = mediaFile.DateTaken.Value;
                var yearName = date.Year.ToString();
                var monthName = PhotoCleaner.Core.Helpers.MonthFolderHelper.MonthFolderName(date);
                // Days are zero-padded to two digits, so day 7 becomes "07" and day folders sort
                // correctly by name.
                var dayName = date.Day.ToString("D2");

                // Exact name lookups reuse an existing node. Two photos taken on the same day
                // therefore share one year node, one month node and one day node instead of
                // creating siblings with the same name.
                var yearDir = rootDirectory.Subdirectories.FirstOrDefault(d => d.Name == yearName);
                if (yearDir == null)
                {
                    yearDir = new VirtualDirectory(yearName);
                    rootDirectory.Subdirectories.Add(yearDir);
                }

                var monthDir = yearDir.Subdirectories.FirstOrDefault(d => d.Name == monthName);
                if (monthDir == null)
                {
                    monthDir = new VirtualDirectory(monthName);
                    yearDir.Subdirectories.Add(monthDir);
                }

                var dayDir = monthDir.Subdirectories.FirstOrDefault(d => d.Name == dayName);
                if (dayDir == null)
                {
                    dayDir = new VirtualDirectory(dayName);
                    monthDir.Subdirectories.Add(dayDir);
                }

                dayDir.MediaFiles.Add(mediaFile);

                // On disk the year folder sits directly under history.DestinationDirectory, and
                // the month and day folders go beneath it.
                var destinationDirectory = Path.Combine(history.DestinationDirectory, yearName);
                // Migration runs before the day folder is created below, so the helper sees the
                // month folder as it was before this run touched it.
                if (migratedMonths.Add(destinationDirectory + "|" + date.Month))
                    PhotoCleaner.Core.Helpers.MonthFolderHelper.MigrateLegacyMonthFolder(destinationDirectory, date.Month);

                var newFullPath = Path.Combine(destinationDirectory, monthName, dayName);
                // CreateDirectory creates the missing year, month and day levels at once and does
                // nothing if they already exist.
                Directory.CreateDirectory(newFullPath);

                // The source file name is kept unchanged. A file of the same name already in that
                // day folder is replaced (FileMode.Create below) only with Overwrite; Skip and Ask
                // leave it untouched, as the other overloads do.
                var destFile = Path.Combine(newFullPath, mediaFile.FileName);
                var copied = false;
                if (duplicateHandling != DuplicateHandling.Overwrite && File.Exists(destFile))
                {
                    history.ProcessedFiles.Add(mediaFile.SourcePath);
                    current++;
                    if (onProgress != null)
                        await onProgress(current, total, mediaFile.FileName);
                    continue;
                }

                try
                {
                    // 81920 bytes matches the default buffer size Stream.CopyToAsync uses.
                    const int bufferSize = 81920;

                    // FileShare.Read lets other readers keep the source open during the copy.
                    // FileShare.None keeps the destination exclusive until both streams are
                    // disposed.
                    using (var sourceStream = new FileStream(
                        mediaFile.SourcePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize,
                        useAsync: true))
                    using (var destStream = new FileStream(
                        destFile,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize,
                        useAsync: true))
                    {
                        await sourceStream.CopyToAsync(destStream, bufferSize, cancellationToken);
                        // Flushing inside the try makes late write errors land in the catch below
                        // instead of surfacing during dispose.
                        await destStream.FlushAsync(cancellationToken);
                    }
                    copied = true;

                    // Make sure the destination file's timestamps match the "date taken"
                    // so the new structure is consistent with EXIF.
                    try
                    {
                        if (mediaFile.DateTaken.HasValue)
                        {
                            // Both creation and last-write times are set to the capture date, so
                            // tools that sort by file time match the folder the file landed in.
                            File.SetCreationTime(destFile, mediaFile.DateTaken.Value);
                            File.SetLastWriteTime(destFile, mediaFile.DateTaken.Value);
                        }
                        else
                        {
                            var srcInfo = new FileInfo(mediaFile.SourcePath);
                            File.SetCreationTime(destFile, srcInfo.CreationTime);
                            File.SetLastWriteTime(destFile, srcInfo.LastWriteTime);
                        }
                    }
                    catch (Exception)
                    {
                        // We don't fail the whole file if timestamps could not be set.
                    }
                }
                catch (Exception ex)
                {
                    // A copy failure is recorded, but the loop still counts the file for progress
                    // and runs the verification step on whatever reached the destination.
                    history.ErrorFiles.Add($"Copy error for {mediaFile.SourcePath}: {ex.Message}");
                }

                current++;
                if (onProgress != null)
                {
                    await onProgress(current, total, mediaFile.FileName);
                }

                // Verify that the copy is complete and consistent with the source.
                try
                {
                    // Size is compared first. Only when sizes match and the level is Full are both
                    // files read again byte by byte, so SizeOnly costs just two metadata lookups.
                    var sourceInfo = new FileInfo(mediaFile.SourcePath);
                    var destInfo = new FileInfo(destFile);

                    var sizeMismatch = sourceInfo.Length != destInfo.Length;

                    if (sizeMismatch)
                    {
                        history.ErrorFiles.Add(
                            $"Copy error for {mediaFile.SourcePath}: size mismatch ({sourceInfo.Length} vs {destInfo.Length})");
                    }
                    else if (verificationLevel == CopyVerificationLevel.Full &&
                             !FilesAreEqual(mediaFile.SourcePath, destFile))
                    {
                        history.ErrorFiles.Add(
                            $"Copy error for {mediaFile.SourcePath}: content mismatch (byte-by-byte verification failed)");
                    }
                    else if (copied)
                    {
                        history.ProcessedFiles.Add(mediaFile.SourcePath);
                    }
                }
                catch (Exception ex)
                {
                    history.ErrorFiles.Add(
                        $"Error while verifying copy for {mediaFile.SourcePath}: {ex.Message}");
                }

                // The thumbnail is queued whenever the destination file exists, even if
                // verification recorded an error for it.
                QueueThumbnail(destFile);
            }
        }

        return rootDirectory;
    }

    /// <summary>
    /// Overload for photos whose DestinationFolder already ends in year, month and day segments. It
    /// works in three phases: build the tree and collect folders sequentially; migrate month
    /// folders and create directories; then copy in parallel under a semaphore. Workers only write
    /// to concurrent collections, and history is updated once after every task finishes.
    /// </summary>
    public async Task<VirtualDirectory> OrganizeMediaAsync(
        IEnumerable<PhotoFileWithDestination> photoFiles,
        ProcessingHistory history,
        CancellationToken cancellationToken,
        Func<int, int, string, Task>? onProgress = null,
        DuplicateHandling duplicateHandling = DuplicateHandling.Skip,
        CopyVerificationLevel verificationLevel = CopyVerificationLevel.SizeOnly)
    {
        var rootDirectory = new VirtualDirectory("root");
        // Sorting by folder and then file name fixes the order in which copy tasks are started, so
        // runs over the same input start their copies in the same order.
        var orderedPhotos = photoFiles
            .OrderBy(p => p.DestinationFolder, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => Path.GetFileName(p.SourcePath), StringComparer.OrdinalIgnoreCase)
            .ToList();
        var total = orderedPhotos.Count;
        var current = 0;

        var existingDestinationDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var photoFile in orderedPhotos)
        {
            var fileName = Path.GetFileName(photoFile.SourcePath);
            // For a folder such as D:\Out\2023\<month>\05, dayName is "05", monthName is the
            // <month> segment and yearName is "2023". A trailing separator makes dayName empty, so
            // such a folder fails the check below.
            var dayName = Path.GetFileName(photoFile.DestinationFolder) ?? string.Empty;
            var monthPath = Path.GetDirectoryName(photoFile.DestinationFolder);
            var monthName = !string.IsNullOrEmpty(monthPath)
                ? Path.GetFileName(monthPath) ?? string.Empty
                : string.Empty;
            // A folder with fewer than three segments leaves monthPath or yearPath empty. For
            // example, "m\05" yields an empty yearName and is rejected below.
            var yearPath = string.IsNullOrEmpty(monthPath) ? null : Path.GetDirectoryName(monthPath);
            var yearName = !string.IsNullOrEmpty(yearPath)
                ? Path.GetFileName(yearPath) ?? string.Empty
                : string.Empty;

                // All three segments must be present. A rejected photo gets an error entry and no
                // tree node, yet it is still passed to the copy phase, where its folder is not
                // created.
                if (!string.IsNullOrEmpty(yearName) && !string.IsNullOrEmpty(monthName) && !string.IsNullOrEmpty(dayName))
                {
                    var yearDir = rootDirectory.Subdirectories.FirstOrDefault(d => d.Name == yearName);
                    if (yearDir == null)
                    {
                        yearDir = new VirtualDirectory(yearName);
                        rootDirectory.Subdirectories.Add(yearDir);
                    }

                    var monthDir = yearDir.Subdirectories.FirstOrDefault(d => d.Name == monthName);
                    if (monthDir == null)
                    {
                        monthDir = new VirtualDirectory(monthName);
                        yearDir.Subdirectories.Add(monthDir);
                    }

                    var dayDir = monthDir.Subdirectories.FirstOrDefault(d => d.Name == dayName);
                    if (dayDir == null)
                    {
                        dayDir = new VirtualDirectory(dayName);
                        monthDir.Subdirectories.Add(dayDir);
                    }

                    // A missing DateTaken becomes the current time in the tree entry, and every
                    // entry is typed Photo.
                    var mediaFile = new MediaFile(
                        photoFile.SourcePath,
                        fileName,
                        photoFile.DateTaken ?? DateTime.Now,
                        MediaType.Photo,
                        photoFile.IsDuplicate);

                    dayDir.MediaFiles.Add(mediaFile);
                    // Only valid folders are collected. The set is case-insensitive, so
                    // "2023\m\05" and "2023\M\05" count as one folder to create.
                    existingDestinationDirs.Add(photoFile.DestinationFolder);
                }
                else
                {
                    history.ErrorFiles.Add($"Invalid destination folder structure for {photoFile.SourcePath}: {photoFile.DestinationFolder}");
                }
        }

        var migratedMonths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in existingDestinationDirs)
        {
            // The month and year paths are derived from each folder again. Migration only happens
            // when the month folder name parses to a month number, and at most once per year and
            // month pair.
            var monthDir = Path.GetDirectoryName(dir);
            var yearDir = Path.GetDirectoryName(monthDir);
            if (yearDir != null &&
                PhotoCleaner.Core.Helpers.MonthFolderHelper.TryParseMonthNumber(Path.GetFileName(monthDir) ?? string.Empty, out var monthNumber) &&
                migratedMonths.Add(yearDir + "|" + monthNumber))
            {
                PhotoCleaner.Core.Helpers.MonthFolderHelper.MigrateLegacyMonthFolder(yearDir, monthNumber);
            }

            // Every destination folder exists before any copy task starts, so parallel workers
            // never race to create directories.
            Directory.CreateDirectory(dir);
        }

        // Workers write only to these thread-safe collections. Their contents are moved into
        // history in one step after Task.WhenAll, so history is never touched from several
        // threads.
        var processedLocal = new System.Collections.Concurrent.ConcurrentBag<string>();
        var errorLocal = new System.Collections.Concurrent.ConcurrentBag<string>();
        // The first worker to claim a destination path (compared case-insensitively) copies to it.
        // Any later source mapping to the same path is marked duplicate and skipped.
        var writtenDestinations = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // Concurrency is half the processor count, clamped to between 2 and 4. For example, 16
        // cores give min(4, 8) = 4, and 2 cores give max(2, min(4, 1)) = 2.
        var maxConcurrent = Math.Max(2, Math.Min(4, Environment.ProcessorCount / 2));
        var semaphore = new SemaphoreSlim(maxConcurrent);

        try
        {
            var copyTasks = new List<Task>(total);
            foreach (var photoFile in orderedPhotos)
            {
                // Waiting before Task.Run limits how many tasks are in flight, not just how many
                // copy at once. Each task releases its slot in its finally block.
                try
                {
                    await semaphore.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Started copies end before the semaphore is disposed below.
                    try
                    {
                        await Task.WhenAll(copyTasks);
                    }
                    catch
                    {
                    }
                    throw;
                }
                copyTasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var fileName = Path.GetFileName(photoFile.SourcePath);
                        var destFile = Path.Combine(photoFile.DestinationFolder, fileName);
                        // A failed TryAdd means another photo in this batch already claimed this
                        // exact destination. This one counts as processed but is not copied.
                        if (!writtenDestinations.TryAdd(destFile, true))
                        {
                            photoFile.IsDuplicate = true;
                            processedLocal.Add(photoFile.SourcePath);
                            var currentDone = Interlocked.Increment(ref current);
                            if (onProgress != null)
                                await onProgress(currentDone, total, fileName);
                            return;
                        }

                        // An existing file here comes from outside this batch, for example an
                        // earlier run, because paths within the batch are claimed through
                        // writtenDestinations.
                        if (File.Exists(destFile))
                        {
                            try
                            {
                                var sourceInfo = new FileInfo(photoFile.SourcePath);
                                var destInfo = new FileInfo(destFile);

                                // Equal size and the UTC last-write time a copy would have set
                                // (the capture date, or else the source's) are taken to mean the
                                // file is already in place. It is not copied again, but its
                                // thumbnail is still queued.
                                if (sourceInfo.Length == destInfo.Length &&
                                    (photoFile.DateTaken.HasValue
                                        ? destInfo.LastWriteTimeUtc == photoFile.DateTaken.Value.ToUniversalTime()
                                        : sourceInfo.LastWriteTimeUtc == destInfo.LastWriteTimeUtc))
                                {
                                    QueueThumbnail(destFile);
                                    photoFile.IsDuplicate = true;
                                    processedLocal.Add(photoFile.SourcePath);
                                    var currentDone = Interlocked.Increment(ref current);
                                    if (onProgress != null)
                                        await onProgress(currentDone, total, fileName);
                                    return;
                                }
                                else
                                {
                                    // Skip and Ask behave the same way here: the differing file on
                                    // disk is left untouched. Overwrite and any other value fall
                                    // through to the copy, which replaces it through
                                    // FileMode.Create.
                                    switch (duplicateHandling)
                                    {
                                        case DuplicateHandling.Skip:
                                        case DuplicateHandling.Ask:
                                            photoFile.IsDuplicate = true;
                                            processedLocal.Add(photoFile.SourcePath);
                                            var currentDone = Interlocked.Increment(ref current);
                                            if (onProgress != null)
                                                await onProgress(currentDone, total, fileName);
                                            return;
                                        case DuplicateHandling.Overwrite:
                                        default:
                                            break;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Failed to inspect destination file.
                            }
                        }

                        // Copies here use a 128 KB buffer, larger than the 80 KB the sequential
                        // overload uses.
                        const int bufferSize = 131072;

                        // SequentialScan hints read-ahead for the source. Only the destination is
                        // opened with FileOptions.Asynchronous.
                        await using (var sourceStream = new FileStream(
                            photoFile.SourcePath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read,
                            bufferSize,
                            FileOptions.SequentialScan))
                        await using (var destStream = new FileStream(
                            destFile,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            bufferSize,
                            FileOptions.Asynchronous))
                        {
                            await sourceStream.CopyToAsync(destStream, bufferSize, cancellationToken);
                            await destStream.FlushAsync(cancellationToken);
                        }

                        try
                        {
                            // The capture date becomes both file times. Without a capture date,
                            // the source's own times are carried over, and a failure here never
                            // fails the copy.
                            if (photoFile.DateTaken.HasValue)
                            {
                                File.SetCreationTime(destFile, photoFile.DateTaken.Value);
                                File.SetLastWriteTime(destFile, photoFile.DateTaken.Value);
                            }
                            else
                            {
                                var srcInfo = new FileInfo(photoFile.SourcePath);
                                File.SetCreationTime(destFile, srcInfo.CreationTime);
                                File.SetLastWriteTime(destFile, srcInfo.LastWriteTime);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            var sourceInfo = new FileInfo(photoFile.SourcePath);
                            var destInfo = new FileInfo(destFile);

                            // On a verification failure the error is recorded and the copied file
                            // stays on disk. The source is not added to the processed list and no
                            // thumbnail is queued.
                            if (sourceInfo.Length != destInfo.Length)
                            {
                                errorLocal.Add($"Copy verification failed for {photoFile.SourcePath}: size mismatch ({sourceInfo.Length} vs {destInfo.Length})");
                                var currentDone = Interlocked.Increment(ref current);
                                if (onProgress != null)
                                    await onProgress(currentDone, total, fileName);
                                return;
                            }

                            if (verificationLevel == CopyVerificationLevel.Full && !FilesAreEqual(photoFile.SourcePath, destFile))
                            {
                                errorLocal.Add($"Copy verification failed for {photoFile.SourcePath}: content mismatch (byte-by-byte verification failed)");
                                var currentDone = Interlocked.Increment(ref current);
                                if (onProgress != null)
                                    await onProgress(currentDone, total, fileName);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            errorLocal.Add($"Error while verifying copy for {photoFile.SourcePath}: {ex.Message}");
                            var currentDone = Interlocked.Increment(ref current);
                            if (onProgress != null)
                                await onProgress(currentDone, total, fileName);
                            return;
                        }

                        QueueThumbnail(destFile);
                        processedLocal.Add(photoFile.SourcePath);

                        var finalCurrent = Interlocked.Increment(ref current);
                        if (onProgress != null)
                            await onProgress(finalCurrent, total, fileName);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrowing lets cancellation fault this task so that Task.WhenAll
                        // throws. The finally block still releases the semaphore slot.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is recorded instead of thrown, so one bad file does
                        // not stop the remaining copies.
                        errorLocal.Add($"Copy error for {photoFile.SourcePath}: {ex.Message}");
                        try
                        {
                            var destFile = Path.Combine(photoFile.DestinationFolder, Path.GetFileName(photoFile.SourcePath));
                            // Dropping the claim lets a later photo with the same destination, if
                            // its task has not yet checked the dictionary, attempt the copy
                            // itself.
                            writtenDestinations.TryRemove(destFile, out _);
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        // Release sits in finally, so every exit path returns its slot, including
                        // the early returns above.
                        semaphore.Release();
                    }
                }, cancellationToken));
            }

            // If any task threw, for example on cancellation, WhenAll rethrows and the lines that
            // update history are skipped.
            await Task.WhenAll(copyTasks);

            if (!processedLocal.IsEmpty)
                history.ProcessedFiles.AddRange(processedLocal);
            if (!errorLocal.IsEmpty)
                history.ErrorFiles.AddRange(errorLocal);

            // The tree shows the planned layout for every valid photo, whatever the outcome of its
            // copy.
            return rootDirectory;
        }
        finally
        {
            semaphore.Dispose();
        }
    }

    /// <summary>
    /// Pool variant: each photo is copied flat into its DestinationFolder under a name that does
    /// not clash. Names are assigned sequentially first, then copies run in parallel. Only files
    /// that were copied and verified, or treated as duplicates, appear in the returned tree, and
    /// they all sit at the root.
    /// </summary>
    public async Task<VirtualDirectory> OrganizeMediaPoolAsync(
        IEnumerable<PhotoFileWithDestination> photoFiles,
        ProcessingHistory history,
        CancellationToken cancellationToken,
        Func<int, int, string, Task>? onProgress = null,
        DuplicateHandling duplicateHandling = DuplicateHandling.Skip,
        CopyVerificationLevel verificationLevel = CopyVerificationLevel.SizeOnly)
    {
        var rootDirectory = new VirtualDirectory("root");
        // Sorting by file name makes suffix assignment repeatable. OrderBy is stable, so photos
        // with equal names keep their input order, and the first of them gets the unsuffixed name.
        var orderedPhotos = photoFiles
            .OrderBy(p => Path.GetFileName(p.SourcePath), StringComparer.OrdinalIgnoreCase)
            .ToList();
        var total = orderedPhotos.Count;
        var current = 0;

        // Sequential path/collision assignment keeps pool filenames stable and handles
        // identical batch/disk sizes without File.Exists races in parallel workers.
        var copyAssignments = new List<(PhotoFileWithDestination File, string DestFile, string PoolFileName, bool IsDiskDuplicate, bool SkipCopy)>(total);
        // Maps each destination path chosen in this run to the source size planned for it, so
        // later photos compare against the batch without touching the disk.
        var plannedDestinationSizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (var photoFile in orderedPhotos)
        {
            var fileName = Path.GetFileName(photoFile.SourcePath);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            // A source whose size cannot be read is treated as zero bytes, so it matches only
            // planned or existing files of length zero.
            long sourceSize = 0;
            try
            {
                sourceSize = new FileInfo(photoFile.SourcePath).Length;
            }
            catch
            {
                // Size unknown (file may have been deleted between scan and copy).
            }

            // Counter 0 tries the original name. Counter 1 tries "IMG_0001_2.jpg", counter 2 tries
            // "IMG_0001_3.jpg", and so on until a free or same-size name is found.
            for (var counter = 0;; counter++)
            {
                var candidateName = counter == 0 ? fileName : $"{baseName}_{counter + 1}{ext}";
                var candidatePath = Path.Combine(photoFile.DestinationFolder, candidateName);

                // If a photo already took this name in this batch, a different size moves on to
                // the next suffix. An equal size means a batch duplicate whose copy is skipped.
                // Example: a.jpg of 100 bytes takes a.jpg; a.jpg of 200 bytes gets a_2.jpg; a
                // third a.jpg of 100 bytes is skipped.
                if (plannedDestinationSizes.TryGetValue(candidatePath, out var plannedSize))
                {
                    if (plannedSize != sourceSize)
                        continue;

                    copyAssignments.Add((photoFile, candidatePath, candidateName, IsDiskDuplicate: true, SkipCopy: true));
                    break;
                }

                // A name already used on disk is checked by size. An unreadable or different size
                // moves on to the next suffix. An equal size marks a disk duplicate, and the
                // worker later decides whether to overwrite it.
                if (File.Exists(candidatePath))
                {
                    long existingSize;
                    try
                    {
                        existingSize = new FileInfo(candidatePath).Length;
                    }
                    catch
                    {
                        continue;
                    }

                    if (existingSize != sourceSize)
                        continue;

                    plannedDestinationSizes[candidatePath] = sourceSize;
                    copyAssignments.Add((photoFile, candidatePath, candidateName, IsDiskDuplicate: true, SkipCopy: false));
                    break;
                }

                // A free name is reserved together with its size, so later batch photos with the
                // same name are compared against it.
                plannedDestinationSizes[candidatePath] = sourceSize;
                copyAssignments.Add((photoFile, candidatePath, candidateName, IsDiskDuplicate: false, SkipCopy: false));
                break;
            }
        }

        var processedLocal = new System.Collections.Concurrent.ConcurrentBag<string>();
        var errorLocal = new System.Collections.Concurrent.ConcurrentBag<string>();
        // Tree entries are gathered from parallel workers and sorted after all tasks finish, so
        // the tree order does not depend on which worker finished first.
        var treeFiles = new System.Collections.Concurrent.ConcurrentBag<MediaFile>();

        var maxConcurrent = Math.Max(2, Math.Min(4, Environment.ProcessorCount / 2));
        var semaphore = new SemaphoreSlim(maxConcurrent);

        try
        {
            var copyTasks = new List<Task>(copyAssignments.Count);
            foreach (var assignment in copyAssignments)
            {
                await semaphore.WaitAsync(cancellationToken);
                copyTasks.Add(Task.Run(async () =>
                {
                    var photoFile = assignment.File;

                    var fileName = Path.GetFileName(photoFile.SourcePath);
                    try
                    {
                        // A batch duplicate is never copied and queues no thumbnail here, because
                        // the photo that planned this name handles both.
                        if (assignment.SkipCopy)
                        {
                            photoFile.IsDuplicate = true;
                            processedLocal.Add(photoFile.SourcePath);
                            treeFiles.Add(new MediaFile(
                                photoFile.SourcePath,
                                assignment.PoolFileName,
                                photoFile.DateTaken ?? DateTime.Now,
                                MediaType.Photo,
                                isDuplicate: true));

                            var currentDone = Interlocked.Increment(ref current);
                            if (onProgress != null)
                                await onProgress(currentDone, total, fileName);
                            return;
                        }

                        // A same-size file already on disk is kept unless the mode is Overwrite.
                        // In that case it falls through and is replaced by the copy below.
                        if (assignment.IsDiskDuplicate && duplicateHandling != DuplicateHandling.Overwrite)
                        {
                            QueueThumbnail(assignment.DestFile);
                            photoFile.IsDuplicate = true;
                            processedLocal.Add(photoFile.SourcePath);
                            treeFiles.Add(new MediaFile(
                                photoFile.SourcePath,
                                assignment.PoolFileName,
                                photoFile.DateTaken ?? DateTime.Now,
                                MediaType.Photo,
                                isDuplicate: true));

                            var currentDone = Interlocked.Increment(ref current);
                            if (onProgress != null)
                                await onProgress(currentDone, total, fileName);
                            return;
                        }

                        const int bufferSize = 131072;

                        await using (var sourceStream = new FileStream(
                            photoFile.SourcePath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read,
                            bufferSize,
                            FileOptions.SequentialScan))
                        await using (var destStream = new FileStream(
                            assignment.DestFile,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            bufferSize,
                            FileOptions.Asynchronous))
                        {
                            await sourceStream.CopyToAsync(destStream, bufferSize, cancellationToken);
                            await destStream.FlushAsync(cancellationToken);
                        }

                        try
                        {
                            if (photoFile.DateTaken.HasValue)
                            {
                                File.SetCreationTime(assignment.DestFile, photoFile.DateTaken.Value);
                                File.SetLastWriteTime(assignment.DestFile, photoFile.DateTaken.Value);
                            }
                            else
                            {
                                var srcInfo = new FileInfo(photoFile.SourcePath);
                                File.SetCreationTime(assignment.DestFile, srcInfo.CreationTime);
                                File.SetLastWriteTime(assignment.DestFile, srcInfo.LastWriteTime);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            var sourceInfo = new FileInfo(photoFile.SourcePath);
                            var destInfo = new FileInfo(assignment.DestFile);

                            if (sourceInfo.Length != destInfo.Length)
                            {
                                errorLocal.Add($"Copy verification failed for {photoFile.SourcePath}: size mismatch ({sourceInfo.Length} vs {destInfo.Length})");
                                var currentDone = Interlocked.Increment(ref current);
                                if (onProgress != null)
                                    await onProgress(currentDone, total, fileName);
                                return;
                            }

                            if (verificationLevel == CopyVerificationLevel.Full && !FilesAreEqual(photoFile.SourcePath, assignment.DestFile))
                            {
                                errorLocal.Add($"Copy verification failed for {photoFile.SourcePath}: content mismatch (byte-by-byte verification failed)");
                                var currentDone = Interlocked.Increment(ref current);
                                if (onProgress != null)
                                    await onProgress(currentDone, total, fileName);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            errorLocal.Add($"Error while verifying copy for {photoFile.SourcePath}: {ex.Message}");
                            var currentDone = Interlocked.Increment(ref current);
                            if (onProgress != null)
                                await onProgress(currentDone, total, fileName);
                            return;
                        }

                        QueueThumbnail(assignment.DestFile);
                        processedLocal.Add(photoFile.SourcePath);
                        // The entry is marked duplicate when the photo was already flagged or when
                        // it overwrote a same-size file on disk.
                        treeFiles.Add(new MediaFile(
                            photoFile.SourcePath,
                            assignment.PoolFileName,
                            photoFile.DateTaken ?? DateTime.Now,
                            MediaType.Photo,
                            isDuplicate: photoFile.IsDuplicate || assignment.IsDiskDuplicate));

                        var finalCurrent = Interlocked.Increment(ref current);
                        if (onProgress != null)
                            await onProgress(finalCurrent, total, fileName);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed copy gets no tree entry, so it is missing from the reports as
                        // well as from the processed list.
                        errorLocal.Add($"Copy error for {photoFile.SourcePath}: {ex.Message}");
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, cancellationToken));
            }

            await Task.WhenAll(copyTasks);

            // All pool entries go straight into the root, sorted by their pool name ignoring case.
            foreach (var mediaFile in treeFiles.OrderBy(m => m.FileName, StringComparer.OrdinalIgnoreCase))
                rootDirectory.MediaFiles.Add(mediaFile);

            if (!processedLocal.IsEmpty)
                history.ProcessedFiles.AddRange(processedLocal);
            if (!errorLocal.IsEmpty)
                history.ErrorFiles.AddRange(errorLocal);

            return rootDirectory;
        }
        finally
        {
            semaphore.Dispose();
        }
    }

    /// <summary>
    /// Renders the tree as Markdown. Root files come first, which is where pool runs place them.
    /// Then years, months and days become heading levels two to four. Each folder lists at most ten
    /// names: for 13 files, ten are shown, then "... and 3 more media files". Files held at year or
    /// month level are not listed.
    /// </summary>
    public string BuildMarkdownTree(VirtualDirectory rootDirectory)
    {
        var mapping = new System.Text.StringBuilder();
        mapping.AppendLine("# Media Directory Structure");
        mapping.AppendLine();

        if (rootDirectory.MediaFiles.Count > 0)
        {
            mapping.AppendLine($"Contains {rootDirectory.MediaFiles.Count} media files at the root:");
            mapping.AppendLine();
            foreach (var mediaFile in rootDirectory.MediaFiles.OrderBy(p => p.FileName).Take(10))
            {
                mapping.AppendLine($"- 📷 {mediaFile.FileName}");
            }
            if (rootDirectory.MediaFiles.Count > 10)
            {
                mapping.AppendLine($"- ... and {rootDirectory.MediaFiles.Count - 10} more media files");
            }

            mapping.AppendLine();
        }

        // Folder names are sorted as strings, which puts four-digit years and two-digit days in
        // numeric order.
        foreach (var yearDir in rootDirectory.Subdirectories.OrderBy(d => d.Name))
        {
            mapping.AppendLine($"## 📁 {yearDir.Name}");
            mapping.AppendLine();

            foreach (var monthDir in yearDir.Subdirectories.OrderBy(d => d.Name))
            {
                mapping.AppendLine($"### 📁 {monthDir.Name}");
                mapping.AppendLine();

                foreach (var dayDir in monthDir.Subdirectories.OrderBy(d => d.Name))
                {
                    mapping.AppendLine($"#### 📁 {dayDir.Name}");
                    mapping.AppendLine();
                    mapping.AppendLine($"Contains {dayDir.MediaFiles.Count} media files:");
                    mapping.AppendLine();

                    foreach (var mediaFile in dayDir.MediaFiles.OrderBy(p => p.FileName).Take(10))
                    {
                        mapping.AppendLine($"- 📷 {mediaFile.FileName}");
                    }
                    if (dayDir.MediaFiles.Count > 10)
                    {
                        mapping.AppendLine($"- ... and {dayDir.MediaFiles.Count - 10} more media files");
                    }

                    mapping.AppendLine();
                }
            }
        }

        return mapping.ToString();
    }

    /// <summary>
    /// Builds a Markdown table per source directory, pairing each original file name with its path
    /// inside the tree. A source with no parent directory is grouped under "Unknown Source".
    /// </summary>
    public string GenerateMappingTable(VirtualDirectory rootDirectory)
    {
        var mapping = new System.Text.StringBuilder();
        mapping.AppendLine("# Media Mapping");
        mapping.AppendLine();
        mapping.AppendLine("This document shows how media files were organized from their original location to the new structure.");
        mapping.AppendLine();

        var mediaFiles = GetAllMediaFiles(rootDirectory);
        var grouped = mediaFiles.GroupBy(p => Path.GetDirectoryName(p.SourcePath)).OrderBy(g => g.Key);

        foreach (var group in grouped)
        {
            var sourcePath = group.Key ?? "Unknown Source";
            mapping.AppendLine($"## Source: {sourcePath}");
            mapping.AppendLine();
            mapping.AppendLine("| Original File | New Location |");
            mapping.AppendLine("|--------------|--------------|");

            foreach (var mediaFile in group.OrderBy(p => p.FileName))
            {
                // New Location is relative to the tree root with "/" separators, for example
                // "2023/<month>/05/IMG.jpg" or just the pool name. It is not the absolute path on
                // disk.
                var fileName = Path.GetFileName(mediaFile.SourcePath);
                var destPath = GetVirtualPathForMediaFile(rootDirectory, mediaFile);
                mapping.AppendLine($"| {fileName} | {destPath} |");
            }

            mapping.AppendLine();
        }

        return mapping.ToString();
    }


    /// <summary>
    /// Emits one CSV row per tree file, sorted by source path. Both fields are always quoted and
    /// embedded quotes are doubled, so a"b is written as "a""b" and commas in paths stay inside
    /// their field.
    /// </summary>
    public string GenerateCsvMapping(VirtualDirectory rootDirectory)
    {
        var csv = new System.Text.StringBuilder();
        csv.AppendLine("SourcePath,DestinationPath");

        var mediaFiles = GetAllMediaFiles(rootDirectory);
        foreach (var mediaFile in mediaFiles.OrderBy(p => p.SourcePath))
        {
            var sourcePath = mediaFile.SourcePath.Replace("\"", "\"\"");
            var destPath = GetVirtualPathForMediaFile(rootDirectory, mediaFile).Replace("\"", "\"\"");
            csv.AppendLine($"\"{sourcePath}\",\"{destPath}\"");
        }

        return csv.ToString();
    }

    /// <summary>
    /// Compares lengths first and returns false at once on a difference. Otherwise it reads 1 MB
    /// chunks from both files and returns false on the first step where the byte counts or contents
    /// differ. The loop ends when a read returns zero, comparing empty spans on that final pass.
    /// </summary>
    private static bool FilesAreEqual(string file1, string file2)
    {
        const int bufferSize = 1024 * 1024; // 1 MB

        using var fs1 = File.OpenRead(file1);
        using var fs2 = File.OpenRead(file2);

        if (fs1.Length != fs2.Length)
        {
            return false;
        }

        var buffer1 = new byte[bufferSize];
        var buffer2 = new byte[bufferSize];

        int read1;
        int read2;

        do
        {
            read1 = fs1.Read(buffer1, 0, bufferSize);
            read2 = fs2.Read(buffer2, 0, bufferSize);

            if (read1 != read2)
            {
                return false;
            }

            if (!buffer1.AsSpan(0, read1).SequenceEqual(buffer2.AsSpan(0, read2)))
            {
                return false;
            }
        }
        while (read1 > 0);

        return true;
    }

    /// <summary>
    /// Yields lazily, depth first, with each directory's own files before those of its
    /// subdirectories. The reports therefore see pool files before dated ones.
    /// </summary>
    private IEnumerable<MediaFile> GetAllMediaFiles(VirtualDirectory directory)
    {
        foreach (var mediaFile in directory.MediaFiles)
        {
            yield return mediaFile;
        }

        foreach (var subDir in directory.Subdirectories)
        {
            foreach (var mediaFile in GetAllMediaFiles(subDir))
            {
                yield return mediaFile;
            }
        }
    }

    /// <summary>
    /// Returns the "/"-joined path from the root to the file, or an empty string when the file is
    /// not in the tree.
    /// </summary>
    private string GetVirtualPathForMediaFile(VirtualDirectory rootDirectory, MediaFile targetMediaFile)
    {
        return FindMediaFilePath(rootDirectory, targetMediaFile, "");
    }

    private string FindMediaFilePath(VirtualDirectory directory, MediaFile targetMediaFile, string currentPath)
    {
        // Found by MediaFiles.Contains. The first match in depth-first order wins, and at the root
        // the result is just the file name.
        if (directory.MediaFiles.Contains(targetMediaFile))
        {
            return string.IsNullOrEmpty(currentPath) ? targetMediaFile.FileName : $"{currentPath}/{targetMediaFile.FileName}";
        }

        foreach (var subDir in directory.Subdirectories)
        {
            var newPath = string.IsNullOrEmpty(currentPath) ? subDir.Name : $"{currentPath}/{subDir.Name}";
            var result = FindMediaFilePath(subDir, targetMediaFile, newPath);
            // An empty result means the file is not in that subtree, so the search moves on to the
            // next sibling.
            if (!string.IsNullOrEmpty(result))
                return result;
        }

        return string.Empty;
    }
}
