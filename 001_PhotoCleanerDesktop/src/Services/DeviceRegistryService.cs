/*
 * Persists paired mobile devices and their pairing secrets in two files of fixed-size records
 * under the app's mobile data folder, accessed through IPcdtFileService. Each store is loaded
 * lazily into an in-memory dictionary on first use and then served from memory. A change updates
 * the dictionary first, then appends one record or rewrites the whole file from the dictionary. A
 * single semaphore serializes every mutation and every secret read, and write failures are logged,
 * not thrown. DeviceInfo is the in-memory form of one registry record and supplies fallbacks for
 * the display name and OS icon.
 */
using System.Collections.Generic;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Pcdt;
using Microsoft.Extensions.Logging;

namespace PhotoCleaner.Desktop.Services;

public sealed record DeviceInfo(
    string DeviceId,
    string Name,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    string? MobileOs = null)
{
    /// <summary>
    /// Blank names fall back to the first eight characters of the id: id "abcdef1234" gives "Mobile
    /// abcdef12", while a shorter id such as "ab12" is used whole, giving "Mobile ab12".
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name
        : $"Mobile {(DeviceId.Length >= 8 ? DeviceId[..8] : DeviceId)}";
    /// <summary>
    /// Only the exact lowercase strings "ios" and "android" get their own icon; null or any other
    /// value shows the generic phone.
    /// </summary>
    public string OsIcon => MobileOs switch { "ios" => "🍎", "android" => "🤖", _ => "📱" };
}

public sealed class DeviceRegistryService : IDeviceRegistryService, IPairedDeviceCounter
{
    private readonly IPcdtFileService _pcdt;
    private readonly ILogger<DeviceRegistryService> _logger;
    private readonly IApplicationDataPathProvider _pathProvider;
    private readonly string _filePath;
    /// <summary>
    /// One semaphore guards both dictionaries and both files; SemaphoreSlim is not reentrant, so
    /// code holding it calls only private helpers, never another locked public method. The readers
    /// wait for it synchronously, so while it is held the file writes run on the thread pool and no
    /// await resumes on the caller's thread, which may be the UI thread blocked in such a read.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null until the first EnsureCache call loads the registry file; after that the dictionary is
    /// what every rewrite writes back to disk.
    /// </summary>
    private Dictionary<string, DeviceInfo>? _cache;

    public DeviceRegistryService(
        IPcdtFileService pcdt,
        ILogger<DeviceRegistryService> logger,
        IApplicationDataPathProvider pathProvider)
    {
        _pcdt = pcdt;
        _logger = logger;
        _pathProvider = pathProvider;

        var mobileDir = _pathProvider.GetApplicationDataSubPath("mobile");
        // The folder is created before the paths are built so that later reads and writes of both
        // files have a directory to use.
        Directory.CreateDirectory(mobileDir);
        _filePath = PhotoCleaner.Core.Helpers.PxfFileMigration.EnsurePxfPath(System.IO.Path.Combine(mobileDir, "mobiles.pxf"));
        _secretsPath = PhotoCleaner.Core.Helpers.PxfFileMigration.EnsurePxfPath(System.IO.Path.Combine(mobileDir, "mobile-secrets.pxf"));
    }

    public IReadOnlyList<DeviceInfo> GetAllDevices()
    {
        _lock.Wait();
        try
        {
            EnsureCache();
            var list = new List<DeviceInfo>();
            // Copies into a new list sorted with the most recently seen device first, so callers never
            // hold the live dictionary's values.
            list.AddRange(_cache!.Values.OrderByDescending(d => d.LastSeenAt));
            return list;
        }
        finally
        {
            _lock.Release();
        }
    }

    public int GetPairedDeviceCount()
    {
        _lock.Wait();
        try
        {
            EnsureCache();
            return _cache!.Count;
        }
        finally
        {
            _lock.Release();
        }
    }

    public string GetDisplayName(string deviceId)
    {
        _lock.Wait();
        try
        {
            EnsureCache();
            if (_cache!.TryGetValue(deviceId, out var info) && !string.IsNullOrWhiteSpace(info.Name))
                return info.Name;
        }
        finally
        {
            _lock.Release();
        }
        // Same fallback as DeviceInfo.DisplayName, and it also covers ids that are not registered.
        return $"Mobile {(deviceId.Length >= 8 ? deviceId[..8] : deviceId)}";
    }

    public async Task RegisterOrUpdateAsync(string deviceId, string? deviceName = null, string? mobileOs = null)
    {
        await _lock.WaitAsync();
        try
        {
            EnsureCache();
            var now = DateTimeOffset.UtcNow;
            // An existing device keeps its FirstSeenAt; a supplied name only fills a blank one and
            // never overwrites a stored name, and a null mobileOs keeps the stored OS.
            if (_cache!.TryGetValue(deviceId, out var existing))
            {
                _cache[deviceId] = existing with
                {
                    LastSeenAt = now,
                    Name = !string.IsNullOrWhiteSpace(deviceName) && string.IsNullOrWhiteSpace(existing.Name)
                        ? deviceName : existing.Name,
                    MobileOs = mobileOs ?? existing.MobileOs
                };
            }
            else
            {
                // A new device needs only one more record, so it is appended and the full rewrite
                // is skipped; the finally block still releases the lock after this return.
                _cache[deviceId] = new DeviceInfo(deviceId, deviceName ?? "", now, now, mobileOs);
                await Task.Run(() => _pcdt.AppendEntryAsync(_filePath, BuildEntry(_cache[deviceId]), 2)).ConfigureAwait(false);
                return;
            }
            await RewriteAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register device {DeviceId}", deviceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SetNameAsync(string deviceId, string name)
    {
        await _lock.WaitAsync();
        try
        {
            EnsureCache();
            var now = DateTimeOffset.UtcNow;
            // Naming an unknown id creates its entry, with first and last seen both set to now.
            var existing = _cache!.GetValueOrDefault(deviceId) ?? new DeviceInfo(deviceId, name, now, now);
            _cache[deviceId] = existing with { Name = name, LastSeenAt = now };
            await RewriteAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set name for device {DeviceId}", deviceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DeleteDeviceAsync(string deviceId)
    {
        await _lock.WaitAsync();
        try
        {
            EnsureCache();
            // Both stores are checked so that a secret without a registry entry can still be
            // removed; nothing is written when neither store held the id.
            var removed = _cache!.Remove(deviceId);
            EnsureSecrets();
            var secretRemoved = _secrets!.Remove(deviceId);
            if (!removed && !secretRemoved) return;

            _logger.LogInformation("Removed device {DeviceId} from registry", deviceId);
            // The registry file is rewritten even when only the secret was present, in which case
            // the unchanged dictionary is written back.
            await RewriteAsync().ConfigureAwait(false);
            if (secretRemoved) await RewriteSecretsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete device {DeviceId}", deviceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    private const int PairingSecretSize = 32;
    private readonly string _secretsPath;
    private Dictionary<string, byte[]>? _secrets;

    public byte[]? GetPairingSecret(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        // Uses a blocking wait because this method is synchronous; it shares the semaphore with
        // the async writers.
        _lock.Wait();
        try
        {
            EnsureSecrets();
            return _secrets!.TryGetValue(deviceId, out var s) ? s : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SetPairingSecretAsync(string deviceId, byte[] secret)
    {
        // Blank ids and secrets of any length other than 32 bytes are dropped without logging.
        if (string.IsNullOrWhiteSpace(deviceId) || secret.Length != PairingSecretSize) return;
        await _lock.WaitAsync();
        try
        {
            EnsureSecrets();
            _secrets![deviceId] = secret;
            await RewriteSecretsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store pairing secret for device {DeviceId}", deviceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    // Record: deviceId(64) + name(64) + firstSeenMs(8 LE) + lastSeenMs(8 LE) = 144
    private static byte[] BuildEntry(DeviceInfo d)
    {
        // Each record is 160 bytes: the id at 0, the name at 64, first-seen and last-seen Unix
        // milliseconds as 8-byte values at 128 and 136, and the OS text at 144.
        var raw = new byte[160]; // 144 + mobileOs(16)
        WriteUtf8Padded(raw, 0, d.DeviceId, 64);
        WriteUtf8Padded(raw, 64, d.Name, 64);
        BitConverter.TryWriteBytes(raw.AsSpan(128), d.FirstSeenAt.ToUnixTimeMilliseconds());
        BitConverter.TryWriteBytes(raw.AsSpan(136), d.LastSeenAt.ToUnixTimeMilliseconds());
        WriteUtf8Padded(raw, 144, d.MobileOs ?? "", 16);
        return raw;
    }

    private static DeviceInfo ParseEntry(byte[] entry)
    {
        var deviceId = ReadUtf8Padded(entry, 0, 64);
        var name = ReadUtf8Padded(entry, 64, 64);
        var firstTicks = BitConverter.ToInt64(entry, 128);
        var lastTicks = BitConverter.ToInt64(entry, 136);
        var first = TryFromUnixTimeMilliseconds(firstTicks);
        var last = TryFromUnixTimeMilliseconds(lastTicks);
        // Entries of 144 bytes or fewer have no OS field and give a null MobileOs; an all-zero OS
        // field also becomes null.
        var os = entry.Length > 144 ? ReadUtf8Padded(entry, 144, 16) : null;
        return new DeviceInfo(deviceId, name, first, last, string.IsNullOrEmpty(os) ? null : os);
    }

    // DateTimeOffset.FromUnixTimeMilliseconds throws for milliseconds outside
    // roughly [-62135596800000, 253402300799999] (year 0001 .. 9999). A corrupt
    // or hand-edited registry entry must not abort the whole load, so an
    // out-of-range value collapses to DateTimeOffset.MinValue instead.
    private static DateTimeOffset TryFromUnixTimeMilliseconds(long milliseconds)
    {
        const long MinMilliseconds = -62135596800000L; // 0001-01-01T00:00:00Z
        const long MaxMilliseconds = 253402300799999L; // 9999-12-31T23:59:59.999Z
        // Both bounds are inclusive, so 253402300799999 still converts.
        return milliseconds < MinMilliseconds || milliseconds > MaxMilliseconds
            ? DateTimeOffset.MinValue
            : DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
    }

    private static void WriteUtf8Padded(byte[] buf, int offset, string value, int maxBytes)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value ?? "");
        // Values longer than maxBytes are cut at that byte count; shorter values leave the rest of
        // the field as zeros from the new buffer, which ReadUtf8Padded trims on read.
        bytes.AsSpan(0, Math.Min(bytes.Length, maxBytes)).CopyTo(buf.AsSpan(offset));
    }

    private static string ReadUtf8Padded(byte[] buf, int offset, int length)
        => System.Text.Encoding.UTF8.GetString(buf, offset, length).TrimEnd('\0');

    private void EnsureCache()
    {
        if (_cache != null) return;
        var cache = new Dictionary<string, DeviceInfo>();
        // Records with an empty id are skipped, and a later record with the same id replaces an
        // earlier one.
        foreach (var entry in _pcdt.ReadEntries(_filePath, 160))
        {
            var d = ParseEntry(entry);
            if (!string.IsNullOrEmpty(d.DeviceId))
                cache[d.DeviceId] = d;
        }
        _cache = cache;
    }

    private void EnsureSecrets()
    {
        if (_secrets != null) return;
        _secrets = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Each 96-byte record holds a 64-byte padded id followed by the 32-byte secret; blank ids
        // are skipped.
        foreach (var entry in _pcdt.ReadEntries(_secretsPath, 96))
        {
            var id = ReadUtf8Padded(entry, 0, 64);
            if (!string.IsNullOrEmpty(id))
            {
                var s = new byte[32];
                Array.Copy(entry, 64, s, 0, s.Length);
                _secrets[id] = s;
            }
        }
    }

    private async Task RewriteAsync()
    {
        // Callers must have run EnsureCache first, because the file is replaced with exactly the
        // records in the dictionary.
        var entries = _cache!.Values.Select(BuildEntry);
        await Task.Run(() => _pcdt.WriteAllEntriesAsync(_filePath, entries, 2)).ConfigureAwait(false);
    }

    private async Task RewriteSecretsAsync()
    {
        var entries = _secrets!.Select(kv =>
        {
            var raw = new byte[96];
            WriteUtf8Padded(raw, 0, kv.Key, 64);
            // At most 32 bytes of the secret are copied in after the id.
            kv.Value.AsSpan(0, Math.Min(kv.Value.Length, 32)).CopyTo(raw.AsSpan(64));
            return raw;
        });
        await Task.Run(() => _pcdt.WriteAllEntriesAsync(_secretsPath, entries, 4)).ConfigureAwait(false);
    }
}
