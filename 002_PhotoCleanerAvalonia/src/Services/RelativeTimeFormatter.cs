/*
 * Words a UTC time relative to now in the UI language: "just now", minutes, hours, yesterday or
 * days ago (FormatAgo), or a clock time today / yesterday and a date otherwise (FormatSince).
 */

namespace PhotoCleaner.Avalonia.Services;

public static class RelativeTimeFormatter
{
    public static string FormatAgo(DateTime utc)
    {
        var loc = LocalizationManager.Instance;
        var elapsed = DateTime.UtcNow - utc;
        var days = (DateTime.Now.Date - utc.ToLocalTime().Date).Days;
        if (elapsed < TimeSpan.FromMinutes(1)) return loc.TimeJustNow;
        if (elapsed < TimeSpan.FromHours(1)) return string.Format(loc.TimeMinAgo, (int)elapsed.TotalMinutes);
        if (days <= 0) return string.Format(loc.TimeHoursAgo, (int)elapsed.TotalHours);
        if (days == 1) return loc.TimeYesterday;
        return string.Format(loc.TimeDaysAgo, days);
    }

    public static string FormatSince(DateTime utc)
    {
        var loc = LocalizationManager.Instance;
        var local = utc.ToLocalTime();
        var culture = loc.Culture;
        var days = (DateTime.Now.Date - local.Date).Days;
        if (days <= 0) return string.Format(loc.TimeTodayAt, local.ToString("t", culture));
        if (days == 1) return string.Format(loc.TimeYesterdayAt, local.ToString("t", culture));
        return local.ToString("d MMM yyyy", culture);
    }
}
