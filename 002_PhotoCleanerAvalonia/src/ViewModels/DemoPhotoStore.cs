/*
 * Provides the demo photo library. The photo list is built once from a seeded random generator,
 * and a set of removed ids hides photos without touching that list. Visible applies the set on
 * every read, while Remove and Restore edit it and raise Changed. Each photo bitmap is decoded
 * once from a bundled asset and shared.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// One photo of the demo library shown by the photo grids.
/// </summary>
public sealed class DemoPhoto
{
    public string Id { get; init; } = "";
    public string ImageUri { get; init; } = "";   // avares:// URI of a bundled asset
    public DateTime Taken { get; init; }
    public string FileName { get; init; } = "";
    public string CameraModel { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public long Bytes { get; init; }
    public string LibraryName { get; init; } = "";
    public string LibraryPath { get; init; } = "";
    public bool LibraryIsDefault { get; init; }
    public string FolderSub { get; init; } = "";
    public string? SessionDevice { get; init; }  // null = not from a phone
    /// <summary>
    /// This is set for phone imports, together with SessionDevice, and is null for archive photos.
    /// </summary>
    public DateTime? SessionAt { get; init; }
    /// <summary>Resolved through <see cref="DemoPhotoStore.GetBitmap"/>, so every card on screen shares the same decoded bitmap rather than decoding one per card.</summary>
    public Bitmap? Image => DemoPhotoStore.GetBitmap(ImageUri);
}

/// <summary>
/// Deleting a few photos must not throw away the rest. The seed is generated once
/// per process and never re-read, so removal is a filter laid on top of an immutable
/// list, and restore takes ids back out of that filter.
/// </summary>
public static class DemoPhotoStore
{
    /// <summary>
    /// Fired whenever the visible set changes, so a screen that is currently on screen
    /// re-reads it — because the Timeline and the per-library grids can both be showing,
    /// and a change made on one of them still has to reach the other.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Every demo photo's bitmap, keyed by its asset URI, decoded at most once per process.</summary>
    private static readonly Dictionary<string, Bitmap> _bitmapCache = new();

    /// <summary>Returns the memoised bitmap for a demo photo's asset URI, decoding it on the first request and reusing it thereafter.</summary>
    public static Bitmap GetBitmap(string assetUri)
    {
        // The cache is never cleared. The seed's URIs cycle through 12 assets, so the seed alone
        // holds at most 12 bitmaps.
        if (_bitmapCache.TryGetValue(assetUri, out var cached))
        {
            return cached;
        }
        var bitmap = new Bitmap(AssetLoader.Open(new Uri(assetUri)));
        _bitmapCache[assetUri] = bitmap;
        return bitmap;
    }

    /// <summary>
    /// The list is built once, when the class is first used, and never changes afterwards.
    /// </summary>
    public static IReadOnlyList<DemoPhoto> All { get; } = BuildSeed();
    /// <summary>
    /// The filter is lazy and runs on each enumeration. A stored Visible sequence therefore
    /// reflects later removals when it is enumerated again, so callers that need a fixed result
    /// must copy it.
    /// </summary>
    public static IEnumerable<DemoPhoto> Visible => All.Where(p => !_removed.Contains(p.Id));

    public static bool IsRemoved(string id) => _removed.Contains(id);

    /// <summary>
    /// Ids that are already removed or unknown change nothing, yet Changed still fires once per
    /// call.
    /// </summary>
    public static void Remove(IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            _removed.Add(id);
        }
        Changed?.Invoke();
    }

    /// <summary>The undo path; photos are never permanently deleted.</summary>
    public static void Restore(IEnumerable<string> ids)
    {
        // Restoring an id that was never removed does nothing.
        foreach (var id in ids)
        {
            _removed.Remove(id);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The set holds only ids and is shared by Visible, IsRemoved, Remove and Restore. The photos
    /// themselves always stay in All.
    /// </summary>
    private static readonly HashSet<string> _removed = new();

    /// <summary>
    /// Builds the fixed demo seed: three phone imports placed relative to now, plus an
    /// archive spread over the years, newest first.
    /// </summary>
    private static List<DemoPhoto> BuildSeed()
    {
        Camera[] cams =
        [
            new("Apple iPhone 15", 4032, 3024),
            new("Google Pixel 8", 4080, 3072),
            new("Samsung Galaxy S21", 4000, 3000),
            new("Apple iPhone 8", 4032, 3024),
            new("Olympus OM-D E-M10", 4608, 3456)
        ];
        (string Name, string Path, bool IsDefault)[] libs =
        [
            ("Pictures", @"C:\Users\Alex\Pictures", true),
            ("Archives", @"E:\Backup\Photos", false),
            ("_TARGETS", @"C:\PHOTOS_TEST\_TARGETS", false)
        ];
        // The fixed seed makes cameras, libraries, sizes and archive dates repeat on every run,
        // while the phone batches still move with the current time. Every draw comes from this one
        // generator in a fixed order, so adding or reordering a draw shifts every value after it.
        var rnd = new Random(20261002);
        var now = DateTime.Now;
        var list = new List<DemoPhoto>();
        var seq = 0;

        // A phone import is simulated relative to "now" rather than fixed: a fixed
        // timestamp ages out of any pagination boundary and the seed silently stops
        // exercising it. Two devices, so grouping by device reads as something.
        var takenToday = now.AddMinutes(-8);
        // The time is built on today's date and then moved back a day. The first day of a month
        // therefore becomes the last day of the previous month.
        var takenYesterday = new DateTime(now.Year, now.Month, now.Day, 21, 12, 0).AddDays(-1);
        var takenYesterdayEarlier = new DateTime(now.Year, now.Month, now.Day, 18, 40, 0).AddDays(-1);

        // This makes 17 phone photos in three sessions. Each batch's session time equals its end,
        // so every photo in a batch is taken before its session.
        AddPhone(takenToday, 5, "iPhone 15 — Alex", takenToday);
        AddPhone(takenYesterday, 8, "Pixel 8 — Morgan", takenYesterday);
        AddPhone(takenYesterdayEarlier, 4, "iPhone 15 — Alex", takenYesterdayEarlier);

        // The archive: old, spread over years, no session.
        DateTime oldest = new(2017, 3, 12), newest = now.AddDays(-10);
        // This adds 40 archive photos, dated between the oldest date and ten days ago.
        for (var i = 0; i < 40; i++)
        {
            var span = (newest - oldest).TotalDays;
            // Skew towards the recent end of the range.
            var offset = Math.Pow(rnd.NextDouble(), 1.6) * span;
            // The time of day is 8:00 plus up to ten hours, on the chosen date.
            var taken = newest.AddDays(-offset).Date.AddHours(8 + (rnd.NextDouble() * 10));
            list.Add(MakePhoto(taken, device: null, sessionAt: null));
        }

        // The sort puts the newest photo first, across phone and archive photos together.
        list.Sort((a, b) => b.Taken.CompareTo(a.Taken));
        return list;

        void AddPhone(DateTime end, int count, string device, DateTime sessionAt)
        {
            // SpreadBefore is lazy, so its draws alternate with MakePhoto's draws inside this
            // loop.
            foreach (var t in SpreadBefore(end, count, rnd))
            {
                list.Add(MakePhoto(t, device, sessionAt));
            }
        }

        DemoPhoto MakePhoto(DateTime taken, string? device, DateTime? sessionAt)
        {
            // Camera and library are drawn independently, so any camera can land in any library.
            // Each file size is then drawn between 1.6 and 6.1 MiB.
            var cam = cams[rnd.Next(cams.Length)];
            var lib = libs[rnd.Next(libs.Length)];
            // For example, the first photo has seq 0, so it gets sample 1 (p01) and Id ph0. The
            // initializer then increments seq, so the file name uses 1 and becomes IMG_5101 or
            // DSC_1001. The 13th photo wraps back to p01.
            var sample = (seq % 12) + 1;   // 12 distinct bundled photographs, cycled across the seed
            return new DemoPhoto
            {
                Id = "ph" + seq++,
                Taken = taken,
                ImageUri = $"avares://Selletix/Assets/LibraryPhotos/p{sample:00}.jpg",
                FileName = device != null ? $"IMG_{5100 + seq}.HEIC" : $"DSC_{1000 + seq}.JPG",
                CameraModel = cam.Model,
                Width = cam.W,
                Height = cam.H,
                Bytes = (long)((1.6 + (rnd.NextDouble() * 4.5)) * 1024 * 1024),
                LibraryName = lib.Name,
                LibraryPath = lib.Path,
                LibraryIsDefault = lib.IsDefault,
                FolderSub = $"{taken.Year}\\{taken.Month:00}",
                SessionDevice = device,
                SessionAt = sessionAt
            };
        }
    }

    /// <summary>
    /// The window is 8 + 1.4 × count minutes long, for example 15 minutes for 5 photos or 19.2
    /// minutes for 8. Raising each draw to the power 0.7 pushes times toward end, so 0.5 becomes
    /// about 0.62. Every draw stays below 1, so every photo falls before end. The times come out
    /// unsorted, and BuildSeed sorts the whole list.
    /// </summary>
    private static IEnumerable<DateTime> SpreadBefore(DateTime end, int count, Random rnd)
    {
        // Spread the batch over the minutes leading up to `end`, so no photo lands after it.
        var start = end.AddMinutes(-(8 + (count * 1.4)));
        for (var i = 0; i < count; i++)
        {
            yield return start + TimeSpan.FromTicks((long)(Math.Pow(rnd.NextDouble(), 0.7) * (end - start).Ticks));
        }
    }

    /// <summary>
    /// Holds a model name and pixel dimensions, which MakePhoto copies into each photo.
    /// </summary>
    private record Camera(string Model, int W, int H);
}
