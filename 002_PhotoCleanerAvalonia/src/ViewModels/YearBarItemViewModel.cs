/*
 * Holds one bar of the year chart: a label, an optional year, an item count and a bar height
 * scaled against the largest count. Rescale recomputes the height when that count changes.
 */
using System;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// One bar in the proportional YearBar: a year (or the leading
/// "Available" segment) and how many loaded items currently belong to it.
/// The bar's height is proportional to the largest group, never above the
/// track height.
/// </summary>
public class YearBarItemViewModel : BaseViewModel
{
    public const double TrackHeight = 150;

    private int _count;
    private double _barHeight;

    public YearBarItemViewModel(string label, int? year, int count, int maxCount)
    {
        Label = label;
        Year = year;
        _count = count;
        BarHeight = ComputeHeight(count, maxCount);
    }

    /// <summary>"Available" for the leading bucket, otherwise the year as text.</summary>
    public string Label { get; }

    public int? Year { get; }

    public int Count
    {
        get => _count;
        // Changing Count does not recompute BarHeight; call Rescale afterwards.
        set => SetProperty(ref _count, value);
    }

    public double BarHeight
    {
        get => _barHeight;
        private set => SetProperty(ref _barHeight, value);
    }

    public void Rescale(int maxCount) => BarHeight = ComputeHeight(Count, maxCount);

    private static double ComputeHeight(int count, int maxCount)
    {
        // Zero or negative counts give no bar. Otherwise the height is 150 × count / maxCount with
        // a floor of 8: 30 of 120 gives 37.5, and 1 of 1000 gives 0.15, raised to 8 so small years
        // stay visible.
        if (count <= 0 || maxCount <= 0) return 0;
        return Math.Max(8, TrackHeight * count / maxCount);
    }
}
