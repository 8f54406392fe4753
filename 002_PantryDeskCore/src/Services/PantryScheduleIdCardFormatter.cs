/*
 * Builds one text line per usable pantry schedule for an ID card. Each line combines the
 * month-range label from PantryScheduleFormatting with ordinal occurrences, the abbreviated
 * weekday and the trimmed time slot. Schedules with no months, no occurrences or a blank time slot
 * are dropped. The rest are ordered by earliest active month, then case-insensitively by time
 * slot.
 */
using System.Globalization;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Formats pantry schedule lines for client ID cards (e.g. "May-Jun: 2nd & 4th Fri. Noon-3PM").
/// </summary>
public static class PantryScheduleIdCardFormatter
{
    public static IReadOnlyList<string> FormatScheduleLines(IReadOnlyList<PantrySchedule> schedules)
    {
        if (schedules.Count == 0)
        {
            return Array.Empty<string>();
        }

        DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;
        var lines = new List<string>();

        foreach (PantrySchedule schedule in schedules
                     .Where(s => s.ActiveMonths.Count > 0 &&
                                 s.Occurrences.Count > 0 &&
                                 !string.IsNullOrWhiteSpace(s.TimeSlot))
                     .OrderBy(s => s.ActiveMonths.Min())
                     .ThenBy(s => s.TimeSlot, StringComparer.OrdinalIgnoreCase))
        {
            string monthLabel = PantryScheduleFormatting.FormatMonthRanges(schedule.ActiveMonths);
            if (string.IsNullOrEmpty(monthLabel))
            {
                continue;
            }

            // Example: occurrences {4, 2, 4}, Friday and " Noon-3PM " over May and June become
            // "May-Jun: 2nd & 4th Fri. Noon-3PM" in an English culture.
            var occurrences = schedule.Occurrences.Distinct().OrderBy(o => o).ToList();
            string dayLabel = format.GetAbbreviatedDayName(schedule.DayOfWeek);
            string occurrenceLabel = FormatOccurrenceList(occurrences);
            string timeLabel = schedule.TimeSlot.Trim();

            lines.Add($"{monthLabel}: {occurrenceLabel} {dayLabel}. {timeLabel}");
        }

        return lines;
    }

    private static string FormatOccurrenceList(IReadOnlyList<int> occurrences)
    {
        List<string> labels = occurrences.Select(FormatOccurrenceLabel).ToList();

        // Three or more labels use a serial comma, so {1, 3, 5} gives "1st, 3rd, & 5th"; an empty
        // list gives an empty string.
        return labels.Count switch
        {
            0 => string.Empty,
            1 => labels[0],
            2 => $"{labels[0]} & {labels[1]}",
            _ => $"{string.Join(", ", labels.Take(labels.Count - 1))}, & {labels[^1]}"
        };
    }

    private static string FormatOccurrenceLabel(int occurrence)
    {
        // Values outside 1 to 5 fall through to a plain "th" suffix, so 6 gives "6th".
        return occurrence switch
        {
            1 => "1st",
            2 => "2nd",
            3 => "3rd",
            4 => "4th",
            5 => "5th",
            _ => $"{occurrence}th"
        };
    }
}
