using System;
using System.Globalization;

namespace PantryDeskCore.Backup;

/// <summary>
/// Computes logical backup period keys for retention (one backup per period, newest wins).
/// All keys use local calendar dates and <see cref="CultureInfo.InvariantCulture"/>.
/// </summary>
public static class BackupRetentionPeriodHelper
{
    /// <summary>Monday-start week containing <paramref name="localDate"/>, date-only.</summary>
    public static DateTime GetWeekStartMonday(DateTime localDate)
    {
        var day = localDate.DayOfWeek;
        // DayOfWeek numbers Sunday as 0, so it maps to 6 days after Monday; Wednesday (3) gives
        // offset 2.
        var offsetFromMonday = day == DayOfWeek.Sunday ? 6 : (int)day - 1;
        return localDate.Date.AddDays(-offsetFromMonday);
    }

    /// <summary>Logical period string for <paramref name="timestamp"/> at the given interval.</summary>
    public static string GetRetentionPeriod(DateTimeOffset timestamp, BackupRetentionInterval interval)
    {
        // Periods use the local clock, so a backup at 23:30 UTC may fall in the next local day.
        var local = timestamp.LocalDateTime;
        return interval switch
        {
            BackupRetentionInterval.Daily => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            BackupRetentionInterval.Weekly => GetWeekStartMonday(local).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            BackupRetentionInterval.Monthly => local.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            _ => throw new ArgumentOutOfRangeException(nameof(interval)),
        };
    }

    /// <summary>Logical period for the current time (defaults to <see cref="DateTimeOffset.Now"/>).</summary>
    public static string CurrentRetentionPeriod(
        BackupRetentionInterval interval,
        DateTimeOffset? at = null) =>
        GetRetentionPeriod(at ?? DateTimeOffset.Now, interval);
}
