using System.Globalization;

namespace PantryDeskCore.Helpers;

/// <summary>
/// Reporting years run from the configured start month and day to the day before the same date
/// a year later, e.g. a 1 July start gives 2024-07-01 to 2025-06-30.
/// </summary>
public static class ReportingPeriodHelper
{
    /// <summary>
    /// The reporting year that starts in <paramref name="year"/>. The start day is clamped to the
    /// month's length, so day 31 in April becomes 30 April.
    /// </summary>
    public static (DateOnly Start, DateOnly End) GetReportingPeriodForYear(int year, int startMonth, int startDay)
    {
        var start = GetPeriodStart(year, startMonth, startDay);
        return (start, start.AddYears(1).AddDays(-1));
    }

    /// <summary>
    /// Bounds of the chosen period relative to today, both inclusive.
    /// </summary>
    public static (DateOnly From, DateOnly To) GetReportingPeriodBounds(int resetMonth, int resetDay, ReportingPeriod period)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var monthStart = new DateOnly(today.Year, today.Month, 1);

        switch (period)
        {
            case ReportingPeriod.ThisMonth:
                return (monthStart, monthStart.AddMonths(1).AddDays(-1));
            case ReportingPeriod.LastMonth:
                return (monthStart.AddMonths(-1), monthStart.AddDays(-1));
            case ReportingPeriod.PastYear:
                return (today.AddYears(-1).AddDays(1), today);
            case ReportingPeriod.LastYear:
            {
                var currentStart = GetCurrentPeriodStart(today, resetMonth, resetDay);
                return GetReportingPeriodForYear(currentStart.Year - 1, resetMonth, resetDay);
            }
            default:
            {
                var currentStart = GetCurrentPeriodStart(today, resetMonth, resetDay);
                return GetReportingPeriodForYear(currentStart.Year, resetMonth, resetDay);
            }
        }
    }

    /// <summary>
    /// For example "Jul 1, 2024 – Jun 30, 2025".
    /// </summary>
    public static string FormatReportingPeriodDisplay(DateOnly start, DateOnly end)
    {
        var culture = CultureInfo.CurrentCulture;
        return $"{start.ToString("MMM d, yyyy", culture)} – {end.ToString("MMM d, yyyy", culture)}";
    }

    /// <summary>
    /// A start date later than today means the current period began the year before.
    /// </summary>
    private static DateOnly GetCurrentPeriodStart(DateOnly today, int resetMonth, int resetDay)
    {
        var start = GetPeriodStart(today.Year, resetMonth, resetDay);
        return start > today ? GetPeriodStart(today.Year - 1, resetMonth, resetDay) : start;
    }

    private static DateOnly GetPeriodStart(int year, int month, int day)
    {
        var clampedMonth = Math.Clamp(month, 1, 12);
        var clampedDay = Math.Clamp(day, 1, DateTime.DaysInMonth(year, clampedMonth));
        return new DateOnly(year, clampedMonth, clampedDay);
    }
}
