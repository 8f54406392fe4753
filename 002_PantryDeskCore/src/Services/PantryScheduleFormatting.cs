/*
 * Condenses a set of month numbers into short month-range labels in the current culture, for
 * display.
 */
using System.Globalization;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Human-readable labels for pantry schedule rules (active month ranges).
/// </summary>
public static class PantryScheduleFormatting
{
    public static string FormatActiveMonths(PantrySchedule schedule)
    {
        return FormatMonthRanges(schedule.ActiveMonths);
    }

    public static string FormatMonthRanges(IEnumerable<int> months)
    {
        List<int> ordered = months.Distinct().OrderBy(m => m).ToList();
        if (ordered.Count == 0)
        {
            return string.Empty;
        }

        DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;
        var ranges = new List<string>();
        int rangeStart = ordered[0];
        int rangeEnd = ordered[0];

        // The loop runs one past the last index so the final open range is flushed. For example,
        // {1, 2, 3, 5, 12} gives "Jan-Mar, May, Dec" in an English culture.
        for (int index = 1; index <= ordered.Count; index++)
        {
            // A month extends the current run only when it is exactly one above the run's end, so
            // December and January are never joined.
            if (index < ordered.Count && ordered[index] == rangeEnd + 1)
            {
                rangeEnd = ordered[index];
                continue;
            }

            ranges.Add(FormatMonthRange(format, rangeStart, rangeEnd));

            if (index < ordered.Count)
            {
                rangeStart = ordered[index];
                rangeEnd = ordered[index];
            }
        }

        return string.Join(", ", ranges);
    }

    /// <summary>
    /// Month names come from the current culture, so labels change with the user's locale.
    /// </summary>
    private static string FormatMonthRange(DateTimeFormatInfo format, int startMonth, int endMonth)
    {
        string startCode = format.GetAbbreviatedMonthName(startMonth);
        if (startMonth == endMonth)
        {
            return startCode;
        }

        return $"{startCode}-{format.GetAbbreviatedMonthName(endMonth)}";
    }
}
