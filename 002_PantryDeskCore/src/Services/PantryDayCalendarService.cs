/*
 * Turns recurring pantry schedules into concrete pantry_day rows for a calendar year. For each
 * schedule it computes the nth-weekday date in every valid active month and collects the results
 * in a set. It then deletes future rows in that year that are not in the set, and inserts a row
 * for each expected date that has none. Rows dated today or earlier are never deleted, and
 * existing rows are kept as they are.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Builds pantry_day rows from pantry_schedule (active months, occurrences, day of week).
/// </summary>
public static class PantryDayCalendarService
{
    /// <summary>
    /// Replaces future-only pantry_day rows for the year from schedules. Removes orphan future placeholders.
    /// From October on, the following year is generated as well.
    /// </summary>
    /// <param name="year">Calendar year to generate.</param>
    public static void EnsurePantryDaysForYear(SqliteConnection connection, int year)
    {
        EnsurePantryDaysForYearCore(connection, year);

        // The October check uses today's month, not the year argument, so any call made from
        // October through December also fills the year after the one requested.
        if (DateTime.Today.Month >= 10)
        {
            EnsurePantryDaysForYearCore(connection, year + 1);
        }
    }

    private static void EnsurePantryDaysForYearCore(SqliteConnection connection, int year)
    {
        IReadOnlyList<PantrySchedule> schedules = PantryScheduleRepository.GetAll(connection);
        // With no schedules the method returns before deleting anything, so existing future rows
        // survive an empty schedule table.
        if (schedules.Count == 0)
        {
            return;
        }

        var expectedDates = new HashSet<DateTime>();

        foreach (PantrySchedule schedule in schedules)
        {
            foreach (int month in schedule.ActiveMonths)
            {
                if (month < 1 || month > 12)
                {
                    continue;
                }

                foreach (int occurrence in schedule.Occurrences)
                {
                    DateTime pantryDate;

                    try
                    {
                        // Example: a Friday schedule with months {5, 6} and occurrences {2, 4}
                        // yields four dates, the second and fourth Fridays of May and June.
                        // Combinations the helper rejects with ArgumentException are skipped.
                        pantryDate = CalendarHelper.GetNthWeekdayOfMonth(year, month, schedule.DayOfWeek, occurrence);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }

                    expectedDates.Add(pantryDate.Date);
                }
            }
        }

        DeleteOrphanFuturePantryDaysForYear(connection, year, expectedDates);

        foreach (DateTime pantryDate in expectedDates.OrderBy(d => d))
        {
            PantryDay? existing = PantryDayRepository.GetByDate(connection, pantryDate);
            if (existing is not null)
            {
                // A row already present for the date is left untouched, including its IsActive
                // flag and notes.
                continue;
            }

            var pantryDay = new PantryDay
            {
                PantryDate = pantryDate,
                IsActive = true,
                Notes = null
            };

            PantryDayRepository.Create(connection, pantryDay);
        }
    }

    private static void DeleteOrphanFuturePantryDaysForYear(
        SqliteConnection connection,
        int year,
        IReadOnlySet<DateTime> expectedDates)
    {
        DateTime today = DateTime.Today;
        DateTime yearStart = new(year, 1, 1);
        DateTime yearEnd = new(year, 12, 31);

        IReadOnlyList<PantryDay> all = PantryDayRepository.GetAll(connection);

        foreach (PantryDay pantryDay in all)
        {
            DateTime date = pantryDay.PantryDate.Date;

            // Only rows dated strictly after today and inside the requested year can be deleted.
            if (date <= today || date < yearStart || date > yearEnd)
            {
                continue;
            }

            if (expectedDates.Contains(date))
            {
                continue;
            }

            PantryDayRepository.Delete(connection, pantryDay.Id);
        }
    }
}
