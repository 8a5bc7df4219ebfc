/*
 * Records, per paired device, which photo assets were already imported. Each import appends a
 * fixed 80-byte entry to the device's binary history through the PCDT service, adds a row to that
 * day's Markdown log, then adds the ID to an in-memory set. Lookups are served from that set,
 * which is filled from disk on first use. Recording, deleting and merging run one at a time under
 * a single semaphore, inside a folder per sanitized device ID under "mobile".
 */
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Pcdt;
using PhotoCleaner.Desktop.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoCleaner.Desktop.Services;

/// <summary>Historique des imports stockés dans une archive PCDT (PXF) avec log Markdown par jour.</summary>
public sealed class MobileHistoryService : IMobileHistoryService
{
    private readonly Microsoft.Extensions.Logging.ILogger<MobileHistoryService> _logger;
    private readonly IPcdtFileService _pcdt;
    private readonly IApplicationDataPathProvider _pathProvider;
    private readonly string _baseDir;

    // Cache en mémoire des IDs par appareil — il évite les allers-retours disque
    // pendant les imports, qui se succèdent rapidement.
    private readonly Dictionary<string, HashSet<string>> _cache = new();
    /// <summary>
    /// One permit shared by all devices, so writes for different devices also wait on each other.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public MobileHistoryService(
        Microsoft.Extensions.Logging.ILogger<MobileHistoryService> logger,
        IPcdtFileService pcdt,
        IApplicationDataPathProvider pathProvider)
    {
        _logger = logger;
        _pcdt = pcdt;
        _pathProvider = pathProvider;
        _baseDir = _pathProvider.GetApplicationDataSubPath("mobile");
    }

    /// <summary>
    /// The first call per device reads the whole history file; later calls return the cached set
    /// without reading the disk or taking the lock.
    /// </summary>
    public HashSet<string> GetImportedAssetIds(string deviceId)
    {
        if (_cache.TryGetValue(deviceId, out var cached))
            return cached;

        var ids = ReadAssetIds(GetHistoryFilePath(deviceId));
        _cache[deviceId] = ids;
        return ids;
    }

    public async Task RecordImportAsync(string deviceId, string assetId, string fileName, DateTime photoDate)
    {
        await _lock.WaitAsync();
        try
        {
            var importsDir = Path.Combine(GetDeviceDir(deviceId), "imports");
            Directory.CreateDirectory(importsDir);
            var filePath = GetHistoryFilePath(deviceId);

            await _pcdt.AppendEntryAsync(filePath, BuildEntry(assetId, photoDate), 1);
            await AppendMarkdownLogAsync(deviceId, assetId, fileName, photoDate);

            // The ID is cached only after both writes succeed; if the log append throws, the
            // binary entry stays written but the in-memory set lacks it.
            if (!_cache.TryGetValue(deviceId, out var cachedIds))
                _cache[deviceId] = cachedIds = new HashSet<string>();
            cachedIds.Add(assetId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record import for device {DeviceId}", deviceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DeleteHistoryAsync(string deviceId)
    {
        await _lock.WaitAsync();
        try
        {
            // Dropping the cache entry first makes the next lookup reread the disk and find no
            // history.
            _cache.Remove(deviceId);
            var dir = GetDeviceDir(deviceId);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
                _logger.LogInformation("Deleted import history for device {DeviceId}", deviceId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete history for device {DeviceId}", deviceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task MergeHistoryAsync(string fromDeviceId, string toDeviceId)
    {
        await _lock.WaitAsync();
        try
        {
            var sourcePath = GetHistoryFilePath(fromDeviceId);
            // With no source history nothing changes, not even the target's cache.
            if (!File.Exists(sourcePath)) return;

            var targetPath = GetHistoryFilePath(toDeviceId);
            // The target set is rebuilt from disk rather than taken from the cache, and then
            // replaces the cached one.
            var targetIds = ReadAssetIds(targetPath);

            var toDir = Path.Combine(_baseDir, SanitizeId(toDeviceId));
            Directory.CreateDirectory(toDir);

            // Entries are copied byte for byte with their original timestamps; IDs already
            // present, or seen earlier in this loop, are skipped.
            foreach (var entry in _pcdt.ReadEntries(sourcePath, 80))
            {
                var assetId = Encoding.UTF8.GetString(entry, 0, 64).TrimEnd('\0');
                if (string.IsNullOrEmpty(assetId)) continue;
                if (targetIds.Contains(assetId)) continue;

                await _pcdt.AppendEntryAsync(targetPath, entry, 1);
                targetIds.Add(assetId);
            }

            _cache[toDeviceId] = targetIds;
            _logger.LogInformation("Merged import history from device {FromDeviceId} into {ToDeviceId}", fromDeviceId, toDeviceId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to merge history from {FromDeviceId} into {ToDeviceId}", fromDeviceId, toDeviceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    private HashSet<string> ReadAssetIds(string filePath)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in _pcdt.ReadEntries(filePath, 80))
        {
            var id = Encoding.UTF8.GetString(entry, 0, 64).TrimEnd('\0');
            if (!string.IsNullOrEmpty(id)) ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Layout: bytes 0–63 hold the UTF-8 ID, zero-padded and cut at 64 bytes; bytes 64–71 hold the
    /// import time and bytes 72–79 the photo date, both in Unix milliseconds. For "ABC", bytes 3–63
    /// stay zero and ReadAssetIds trims them back to "ABC".
    /// </summary>
    private static byte[] BuildEntry(string assetId, DateTime photoDate)
    {
        var entry = new byte[80];
        var idBytes = Encoding.UTF8.GetBytes(assetId);
        idBytes.AsSpan(0, Math.Min(idBytes.Length, 64)).CopyTo(entry.AsSpan(0));

        BitConverter.TryWriteBytes(entry.AsSpan(64), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // An Unspecified date is read as local time; a Utc or Local date keeps its kind.
        BitConverter.TryWriteBytes(entry.AsSpan(72), new DateTimeOffset(photoDate.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(photoDate, DateTimeKind.Local) : photoDate).ToUnixTimeMilliseconds());

        return entry;
    }

    private async Task AppendMarkdownLogAsync(string deviceId, string assetId, string fileName, DateTime photoDate)
    {
        // The local calendar day picks the file, so every import on one day lands in the same
        // table.
        var importDate = DateTime.Now.ToString("yyyy-MM-dd");
        var logFile = Path.Combine(GetDeviceDir(deviceId), "imports", $"{importDate}.md");
        var isNew = !File.Exists(logFile);

        await using var writer = new StreamWriter(logFile, true, Encoding.UTF8);
        if (isNew)
        {
            await writer.WriteLineAsync($"# Import {importDate}\n");
            await writer.WriteLineAsync("| Heure | Fichier | Asset ID | Date photo |");
            await writer.WriteLineAsync("| --- | --- | --- | --- |");
        }
        await writer.WriteLineAsync($"| `{DateTime.Now:HH:mm:ss}` | {fileName} | `{assetId}` | {photoDate:yyyy-MM-dd} |");
    }

    private string GetDeviceDir(string deviceId) =>
        Path.Combine(_baseDir, SanitizeId(deviceId));

    private string GetHistoryFilePath(string deviceId) =>
        PxfFileMigration.EnsurePxfPath(Path.Combine(GetDeviceDir(deviceId), "history.pxf"));

    /// <summary>
    /// Each character the platform forbids in file names becomes '_': "a/b" becomes "a_b", so
    /// distinct IDs can map to one folder.
    /// </summary>
    private static string SanitizeId(string id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(id.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
