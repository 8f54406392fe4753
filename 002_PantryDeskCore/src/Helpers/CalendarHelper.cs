namespace PantryDeskCore.Helpers;

public static class CalendarHelper
{
    /// <summary>
    /// Returns the date of the nth given weekday of the month, e.g. (2025, 5, Friday, 2) gives
    /// 9 May 2025. Throws ArgumentException when the month has no such occurrence (a 5th Friday
    /// in a month with four) or when occurrence or month is out of range.
    /// </summary>
    public static DateTime GetNthWeekdayOfMonth(int year, int month, DayOfWeek dayOfWeek, int occurrence)
    {
        if (month < 1 || month > 12)
        {
            throw new ArgumentException("Month must be between 1 and 12.", nameof(month));
        }

        if (occurrence < 1 || occurrence > 5)
        {
            throw new ArgumentException("Occurrence must be between 1 and 5.", nameof(occurrence));
        }

        var first = new DateTime(year, month, 1);
        var offset = ((int)dayOfWeek - (int)first.DayOfWeek + 7) % 7;
        var day = 1 + offset + (occurrence - 1) * 7;
        if (day > DateTime.DaysInMonth(year, month))
        {
            throw new ArgumentException(
                $"Month {month}/{year} has no occurrence {occurrence} of {dayOfWeek}.", nameof(occurrence));
        }

        return new DateTime(year, month, day);
    }
}
