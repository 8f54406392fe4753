using System.Globalization;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Report figures over a date range. Both bounds are dates and both are included: events dated
/// on <c>end</c> count. Only Completed events are services, and "served" households are those with
/// at least one in the range. People figures count each member of a served household once, however
/// often the household came. A caller-opened connection is left open; one opened here is closed
/// again on return.
/// </summary>
public static class StatisticsService
{
    private const string NotSpecified = "Not Specified";

    private const string ServedHouseholds = @"
            SELECT DISTINCT household_id
            FROM service_events
            WHERE event_status = 'Completed'
            AND event_date >= $start_date AND event_date <= $end_date";

    private const string ServedMembers = @"
        FROM household_members m
        INNER JOIN (" + ServedHouseholds + @"
        ) served ON served.household_id = m.household_id";

    /// <summary>
    /// Households counted on the deck tally sheets for the month: the stored per-page average
    /// times the page count, as entered on the deck stats form. Zero when nothing was entered.
    /// </summary>
    public static int GetDeckTotalForMonth(SqliteConnection connection, int year, int month)
    {
        var stats = DeckStatsRepository.Get(connection, year, month);
        if (stats == null)
        {
            return 0;
        }

        var pages = stats.PageCount is > 0 ? stats.PageCount.Value : 1;
        return (int)Math.Round(stats.HouseholdTotalAvg * pages);
    }

    public static DateRangeStats GetStatsForDateRange(SqliteConnection connection, DateTime start, DateTime end)
    {
        var stats = new DateRangeStats();

        Run(connection, start, end, @"
        SELECT COUNT(DISTINCT household_id),
               COUNT(*),
               COALESCE(SUM(CASE WHEN event_type = 'PantryDay' THEN 1 ELSE 0 END), 0),
               COALESCE(SUM(CASE WHEN event_type = 'Appointment' THEN 1 ELSE 0 END), 0),
               COALESCE(SUM(CASE WHEN event_type = 'SelfServe' THEN 1 ELSE 0 END), 0)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date >= $start_date AND event_date <= $end_date", reader =>
        {
            stats.UniqueHouseholdsServed = reader.GetInt32(0);
            stats.CompletedServices = reader.GetInt32(1);
            stats.PantryDayCompletions = reader.GetInt32(2);
            stats.AppointmentCompletions = reader.GetInt32(3);
            stats.SelfServeCompletions = reader.GetInt32(4);
        });

        Run(connection, start, end, "SELECT COUNT(m.id)" + ServedMembers,
            reader => stats.TotalPeople = reader.GetInt32(0));

        // Every calendar month touched by the range adds its hand-entered deck total.
        for (var month = new DateTime(start.Year, start.Month, 1); month <= end.Date; month = month.AddMonths(1))
        {
            stats.DeckTotal += GetDeckTotalForMonth(connection, month.Year, month.Month);
        }

        return stats;
    }

    /// <summary>
    /// Served households per stored city, households without a city grouped as "Other".
    /// </summary>
    public static IReadOnlyList<CityStats> GetStatsByCity(SqliteConnection connection, DateTime start, DateTime end)
    {
        var items = new List<CityStats>();
        Run(connection, start, end, @"
        SELECT COALESCE(NULLIF(TRIM(h.city), ''), 'Other') AS city, COUNT(DISTINCT se.household_id)
        FROM service_events se
        INNER JOIN households h ON se.household_id = h.id
        WHERE se.event_status = 'Completed'
        AND se.event_date >= $start_date AND se.event_date <= $end_date
        GROUP BY city
        ORDER BY city", reader => items.Add(new CityStats
        {
            City = reader.GetString(0),
            HouseholdsServed = reader.GetInt32(1)
        }));
        return items;
    }

    /// <summary>
    /// Members of the served households per age band, with ages taken on the range's end date.
    /// </summary>
    public static CompositionServed GetCompositionServed(SqliteConnection connection, DateTime start, DateTime end)
    {
        var composition = new CompositionServed();
        Run(connection, start, end, "SELECT m.birthday" + ServedMembers, reader =>
        {
            var birthday = DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture);
            switch (AgeGroupHelper.GetAgeGroup(birthday, end.Date))
            {
                case "Infant":
                    composition.Infant++;
                    break;
                case "Child":
                    composition.Children++;
                    break;
                case "Adult":
                    composition.Adult++;
                    break;
                default:
                    composition.Senior++;
                    break;
            }
        });
        return composition;
    }

    /// <summary>
    /// Members of the served households per race. A member with several races counts once in
    /// each; a member with none counts as "Not Specified".
    /// </summary>
    public static IReadOnlyList<DemographicCount> GetDemographicsByRace(SqliteConnection connection, DateTime start, DateTime end) =>
        LabelCounts(connection, start, end, @"
        SELECT COALESCE(NULLIF(TRIM(r.race), ''), 'Not Specified') AS label, COUNT(DISTINCT m.id)" + ServedMembers + @"
        LEFT JOIN member_races r ON r.member_id = m.id
        GROUP BY label
        ORDER BY label");

    public static IReadOnlyList<DemographicCount> GetDemographicsByVeteranStatus(SqliteConnection connection, DateTime start, DateTime end) =>
        LabelCounts(connection, start, end, @"
        SELECT COALESCE(NULLIF(TRIM(m.veteran_status), ''), 'Not Specified') AS label, COUNT(*)" + ServedMembers + @"
        GROUP BY label
        ORDER BY label");

    public static IReadOnlyList<DemographicCount> GetDemographicsByDisabledStatus(SqliteConnection connection, DateTime start, DateTime end) =>
        LabelCounts(connection, start, end, @"
        SELECT COALESCE(NULLIF(TRIM(m.disabled_status), ''), 'Not Specified') AS label, COUNT(*)" + ServedMembers + @"
        GROUP BY label
        ORDER BY label");

    /// <summary>
    /// Veteran status with veterans split by disability, in the fixed order Veteran, Disabled
    /// Veteran, Not Veteran, Not Specified (other stored values follow). Empty slices are left out.
    /// </summary>
    public static IReadOnlyList<DemographicCount> GetVeteranStatusWithDisabledVeteranBreakdown(SqliteConnection connection, DateTime start, DateTime end)
    {
        var counts = LabelCounts(connection, start, end, @"
        SELECT CASE
                   WHEN TRIM(m.veteran_status) = 'Veteran' AND TRIM(m.disabled_status) = 'Disabled' THEN 'Disabled Veteran'
                   ELSE COALESCE(NULLIF(TRIM(m.veteran_status), ''), 'Not Specified')
               END AS label,
               COUNT(*)" + ServedMembers + @"
        GROUP BY label
        ORDER BY label");

        string[] order = ["Veteran", "Disabled Veteran", "Not Veteran", NotSpecified];
        return counts
            .Where(c => c.Count > 0)
            .OrderBy(c => Array.IndexOf(order, c.Label) is var i and >= 0 ? i : order.Length)
            .ThenBy(c => c.Label, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Completed services per visit type.
    /// </summary>
    public static IReadOnlyList<DemographicCount> GetVisitTypeBreakdown(SqliteConnection connection, DateTime start, DateTime end) =>
        LabelCounts(connection, start, end, @"
        SELECT COALESCE(NULLIF(TRIM(visit_type), ''), 'Not Specified') AS label, COUNT(*)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date >= $start_date AND event_date <= $end_date
        GROUP BY label
        ORDER BY label");

    /// <summary>
    /// Completed services per calendar month, with Month as "yyyy-MM"; months without services
    /// are left out.
    /// </summary>
    public static IReadOnlyList<MonthlyVisitsTrend> GetMonthlyVisitsTrend(SqliteConnection connection, DateTime start, DateTime end)
    {
        var items = new List<MonthlyVisitsTrend>();
        Run(connection, start, end, @"
        SELECT SUBSTR(event_date, 1, 7) AS month, COUNT(*)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date >= $start_date AND event_date <= $end_date
        GROUP BY month
        ORDER BY month", reader => items.Add(new MonthlyVisitsTrend
        {
            Month = reader.GetString(0),
            Count = reader.GetInt32(1)
        }));
        return items;
    }

    /// <summary>
    /// Completed services on each active pantry day in the range that had any.
    /// </summary>
    public static IReadOnlyList<PantryDayBreakdown> GetPantryDayVolumeByEvent(SqliteConnection connection, DateTime start, DateTime end)
    {
        var items = new List<PantryDayBreakdown>();
        Run(connection, start, end, @"
        SELECT pd.pantry_date, COUNT(se.id)
        FROM pantry_days pd
        INNER JOIN service_events se ON se.event_date = pd.pantry_date
        WHERE pd.is_active = 1
        AND se.event_status = 'Completed'
        AND pd.pantry_date >= $start_date AND pd.pantry_date <= $end_date
        GROUP BY pd.pantry_date
        ORDER BY pd.pantry_date", reader => items.Add(new PantryDayBreakdown
        {
            PantryDate = DateTime.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture),
            CompletedServices = reader.GetInt32(1)
        }));
        return items;
    }

    private static List<DemographicCount> LabelCounts(SqliteConnection connection, DateTime start, DateTime end, string sql)
    {
        var items = new List<DemographicCount>();
        Run(connection, start, end, sql, reader => items.Add(new DemographicCount
        {
            Label = reader.GetString(0),
            Count = reader.GetInt32(1)
        }));
        return items;
    }

    /// <summary>
    /// Runs the query with $start_date and $end_date bound to the range's dates (yyyy-MM-dd) and
    /// hands each row to <paramref name="readRow"/>.
    /// </summary>
    private static void Run(SqliteConnection connection, DateTime start, DateTime end, string sql, Action<SqliteDataReader> readRow)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("$start_date", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$end_date", end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            using var reader = command.ExecuteReader();
            while (reader.Read())
                readRow(reader);
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }
}
