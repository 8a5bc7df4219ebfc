/*
 * Records feature checks that the current entitlement does not grant, without blocking them, and
 * hands them over to the engagement report. A denied Check is queued, the whole queue is rewritten
 * to the hits file, and the hit is logged and raised as an event. DrainHits empties the queue into
 * transport strings, remembers that batch and deletes the file. RestoreLastDrain puts the batch
 * back and rewrites the file. EnsureLoaded merges hits left from an earlier session on the first
 * Check or DrainHits, and _fileSync serializes every queue and file change.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Shadow implementation: every gate passes. A check that the current entitlement does not grant
/// is appended to <c>featuregate.pxf</c> under the user data dir and reported by the next
/// engagement POST.
/// </summary>
public sealed class FeatureGateService : IFeatureGateService
{
    private const string HitsFileName = "featuregate.pxf";
    private const ushort HitsPayloadType = 18;

    private readonly IEntitlementService _entitlementService;
    private readonly IRootPcdtFileService _rootPcdtFileService;
    private readonly ILogger<FeatureGateService> _logger;
    private readonly ConcurrentQueue<FeatureGateHitRecord> _hits = new();
    private readonly object _fileSync = new();
    private readonly string _hitsFilePath;

    /// <summary>
    /// Holds only the most recent batch. Each DrainHits replaces it, and an empty drain clears it,
    /// so only the latest drain can be restored.
    /// </summary>
    private List<FeatureGateHitRecord>? _lastDrained;
    /// <summary>
    /// Set before reading, so a failed read is not retried within this instance.
    /// </summary>
    private bool _fileLoaded;

    public FeatureGateService(
        IEntitlementService entitlementService,
        IApplicationDataPathProvider pathProvider,
        IRootPcdtFileService rootPcdtFileService,
        ILogger<FeatureGateService> logger)
    {
        _entitlementService = entitlementService;
        _rootPcdtFileService = rootPcdtFileService;
        _logger = logger;
        _hitsFilePath = Path.Combine(pathProvider.ApplicationDataDirectory, HitsFileName);
    }

    public event EventHandler<FeatureGateHitEventArgs>? FeatureGateHit;

    public bool Check(ProductFeature feature, string? context = null)
    {
        // Granted checks leave no record.
        if (_entitlementService.HasFeature(feature))
            return true;

        lock (_fileSync)
        {
            EnsureLoaded();
            _hits.Enqueue(new FeatureGateHitRecord { Feature = feature.ToString(), Data = context });
            // The entire queue is rewritten on every hit, so the file always mirrors the in-memory
            // queue.
            PersistHits();
        }

        _logger.LogInformation(
            "Feature gate hit (shadow, allowed): {Feature} requires {RequiredTier}, current tier {Tier}, context {Context}",
            feature, _entitlementService.MinimumTier(feature), _entitlementService.Current.Tier, context ?? "-");

        try
        {
            // A throwing subscriber is logged and does not change the result; Check still returns
            // true.
            FeatureGateHit?.Invoke(this, new FeatureGateHitEventArgs(feature, context));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Feature gate hit subscriber failed for {Feature}", feature);
        }

        return true;
    }

    public IReadOnlyCollection<string> DrainHits()
    {
        var drained = new List<string>();
        var drainedRecords = new List<FeatureGateHitRecord>();

        lock (_fileSync)
        {
            EnsureLoaded();
            while (_hits.TryDequeue(out var hit))
            {
                drainedRecords.Add(hit);
                // A hit for "AutomationRules" with data "a b|c" becomes
                // "AutomationRules|a%20b%7Cc". Escaping keeps the single '|' separator
                // unambiguous.
                drained.Add(FormatTransportEntry(hit));
            }

            _lastDrained = drainedRecords.Count > 0 ? drainedRecords : null;

            try
            {
                // The file is removed because the drained hits now live only in _lastDrained until
                // RestoreLastDrain rewrites them.
                if (File.Exists(_hitsFilePath))
                    File.Delete(_hitsFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete feature gate hits file {Path}", _hitsFilePath);
            }
        }

        return drained;
    }

    public void RestoreLastDrain()
    {
        lock (_fileSync)
        {
            var batch = _lastDrained;
            if (batch is null || batch.Count == 0)
                return;

            // Cleared before re-queuing, so a second restore of the same batch is a no-op and adds
            // no duplicates.
            _lastDrained = null;
            // Restored hits go behind any hits queued since the drain.
            foreach (var hit in batch)
                _hits.Enqueue(hit);

            PersistHits();
        }
    }

    /// <summary>Reloads hits left behind by a previous session so they can ride the next POST.</summary>
    private void EnsureLoaded()
    {
        if (_fileLoaded)
            return;

        _fileLoaded = true;

        try
        {
            var file = _rootPcdtFileService.Read<FeatureGateHitsFile>(_hitsFilePath, HitsPayloadType);
            // A missing file or a file with no hit list adds nothing.
            if (file?.Hits is null)
                return;

            // Entries with a blank feature name are dropped.
            foreach (var hit in file.Hits)
                if (!string.IsNullOrWhiteSpace(hit.Feature))
                    _hits.Enqueue(hit);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reload pending feature gate hits from {Path}", _hitsFilePath);
        }
    }

    private void PersistHits()
    {
        try
        {
            // The data directory is created first, so the first write works on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(_hitsFilePath)!);
            _rootPcdtFileService.Write(_hitsFilePath, HitsPayloadType, new FeatureGateHitsFile
            {
                Hits = _hits.ToList(),
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist feature gate hits to {Path}", _hitsFilePath);
        }
    }

    /// <summary>Transport form: {Feature}|{EscapedData}; bare {Feature} when there is no data.</summary>
    private static string FormatTransportEntry(FeatureGateHitRecord hit)
        => string.IsNullOrEmpty(hit.Data)
            ? hit.Feature
            : $"{hit.Feature}|{Uri.EscapeDataString(hit.Data)}";
}
