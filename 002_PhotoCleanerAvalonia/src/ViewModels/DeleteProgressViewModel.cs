/*
 * Combines delete runs that may overlap into one progress bar. Each run calls Begin with its file
 * count, Advance as files are done and End when it finishes. Every call then republishes values
 * copied under a lock. The bar's total is the sum of all open runs, and one processed count is
 * shared by all of them.
 */
using System.Collections.Generic;
using System.Linq;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// Aggregates delete progress across overlapping runs for the view that drives the
/// determinate progress bar.
/// </summary>
public sealed class DeleteProgressViewModel : BaseViewModel
{
    /// <summary>
    /// A single file is deleted far too quickly for a percentage to register as anything but a
    /// lie, so the bar stays hidden for such runs instead of flashing up for 30ms.
    /// </summary>
    internal const int MinFilesToShow = 2;

    /// <summary>
    /// The lock guards the totals list and the processed count. Refresh copies both under the lock
    /// and raises its notifications after releasing it, so no handler runs while the lock is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// This holds one entry per open run, in the order Begin was called. End always removes the
    /// oldest entry, not the entry of the run that ended.
    /// </summary>
    private readonly List<int> _inFlightTotals = [];
    private readonly object _publishGate = new();
    private int _processed;
    private bool _isActive;
    private string _statusText = string.Empty;

    public bool IsActive
    {
        get => _isActive;
        private set => SetProperty(ref _isActive, value);
    }

    private int _processedShown;

    public int Processed
    {
        get => _processedShown;
        private set => SetProperty(ref _processedShown, value);
    }

    private int _totalShown;

    public int Total
    {
        get => _totalShown;
        private set => SetProperty(ref _totalShown, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public void Begin(int total)
    {
        lock (_gate)
        {
            _inFlightTotals.Add(total);
        }
        Refresh();
    }

    public void Advance(int count)
    {
        lock (_gate)
        {
            _processed += count;
        }
        Refresh();
    }

    public void End()
    {
        lock (_gate)
        {
            int finishedTotal = 0;
            if (_inFlightTotals.Count > 0)
            {
                finishedTotal = _inFlightTotals[0];
                _inFlightTotals.RemoveAt(0);
            }
            // For example, with runs of 10 and 5 files and 12 processed, End drops the 10 and
            // processed becomes min(12 - 10, 5) = 2. Once no run is open, the count resets to 0 for the
            // next batch.
            if (_inFlightTotals.Count == 0)
            {
                _processed = 0;
            }
            else
            {
                // Overlapping runs: clamp to what the remaining runs can account for, so the
                // bar never momentarily reads as more done than it should.
                _processed = Math.Min(Math.Max(0, _processed - finishedTotal), _inFlightTotals.Sum());
            }
        }
        Refresh();
    }

    private void Refresh()
    {
        lock (_publishGate)
        {
            int processed;
            int total;
            bool active;
            lock (_gate)
            {
                processed = _processed;
                total = _inFlightTotals.Sum();
                // A single one-file run stays hidden because its total is 1. Two overlapping one-file
                // runs total 2 and are shown.
                active = _inFlightTotals.Count > 0 && total >= MinFilesToShow;
            }
            IsActive = active;
            Processed = processed;
            Total = total;
            // The text is blank whenever the bar is hidden.
            StatusText = active ? string.Format(LocalizationManager.Instance.DelProgressFormat, processed, total) : string.Empty;
        }
    }
}
