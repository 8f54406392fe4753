using System.Globalization;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Models;

namespace PantryDeskCore.Data;

/// <summary>
/// Reads and writes service_events rows: visits and appointments. event_date is yyyy-MM-dd text,
/// event_time HH:mm:ss text and created_at UTC ISO-8601 text. Event types are "PantryDay",
/// "Appointment" and "SelfServe"; statuses are "Scheduled", "Completed", "Cancelled" and "NoShow".
/// Only Completed events count as services in the statistics below. A caller-opened connection is
/// left open; one opened here is closed again on return.
/// </summary>
public static class ServiceEventRepository
{
    private const string SelectColumns = @"
        SELECT id, household_id, event_type, event_status, event_date, event_time,
               override_reason, notes, visit_type, scheduled_for_member_id, created_at
        FROM service_events";

    /// <summary>
    /// Inserts the event and returns it with Id set. A default CreatedAt is replaced by the current
    /// UTC time.
    /// </summary>
    public static ServiceEvent Create(SqliteConnection connection, ServiceEvent serviceEvent)
    {
        var createdAt = serviceEvent.CreatedAt == default ? DateTime.UtcNow : serviceEvent.CreatedAt;

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        INSERT INTO service_events (
            household_id, event_type, event_status, event_date, event_time,
            override_reason, notes, visit_type, scheduled_for_member_id, created_at
        )
        VALUES (
            @household_id, @event_type, @event_status, @event_date, @event_time,
            @override_reason, @notes, @visit_type, @scheduled_for_member_id, @created_at
        )", connection);
            AddEventParameters(command, serviceEvent);
            command.Parameters.AddWithValue("@created_at", createdAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();

            // last_insert_rowid is per connection, so it runs on this connection right after the
            // INSERT.
            using var idCommand = new SqliteCommand("SELECT last_insert_rowid()", connection);
            serviceEvent.Id = (int)(long)idCommand.ExecuteScalar()!;
            serviceEvent.CreatedAt = createdAt;
            return serviceEvent;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Rewrites every field except household and created_at.
    /// </summary>
    public static void Update(SqliteConnection connection, ServiceEvent serviceEvent)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        UPDATE service_events
        SET event_type = @event_type,
            event_status = @event_status,
            event_date = @event_date,
            event_time = @event_time,
            override_reason = @override_reason,
            notes = @notes,
            visit_type = @visit_type,
            scheduled_for_member_id = @scheduled_for_member_id
        WHERE id = @id", connection);
            AddEventParameters(command, serviceEvent);
            command.Parameters.AddWithValue("@id", serviceEvent.Id);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    public static ServiceEvent? GetById(SqliteConnection connection, int id)
    {
        var events = Query(connection, SelectColumns + @"
        WHERE id = @id", command => command.Parameters.AddWithValue("@id", id));
        return events.Count > 0 ? events[0] : null;
    }

    /// <summary>
    /// The household's whole service history, newest first.
    /// </summary>
    public static IReadOnlyList<ServiceEvent> GetByHouseholdId(SqliteConnection connection, int householdId)
    {
        return Query(connection, SelectColumns + @"
        WHERE household_id = @household_id
        ORDER BY event_date DESC, event_time DESC, id DESC",
            command => command.Parameters.AddWithValue("@household_id", householdId));
    }

    /// <summary>
    /// The household's latest Completed event, or null when it has never been served.
    /// </summary>
    public static ServiceEvent? GetLastCompletedByHouseholdId(SqliteConnection connection, int householdId)
    {
        var events = Query(connection, SelectColumns + @"
        WHERE household_id = @household_id
        AND event_status = 'Completed'
        ORDER BY event_date DESC, event_time DESC, id DESC
        LIMIT 1",
            command => command.Parameters.AddWithValue("@household_id", householdId));
        return events.Count > 0 ? events[0] : null;
    }

    /// <summary>
    /// Events dated from <paramref name="from"/> to <paramref name="to"/> inclusive, newest first.
    /// A null event type, visit type or status matches every value.
    /// </summary>
    public static IReadOnlyList<ServiceEvent> GetFiltered(
        SqliteConnection connection,
        DateOnly from,
        DateOnly to,
        string? eventType,
        string? visitType,
        string? status)
    {
        return Query(connection, SelectColumns + @"
        WHERE event_date >= @from_date AND event_date <= @to_date
        AND (@event_type IS NULL OR event_type = @event_type)
        AND (@visit_type IS NULL OR visit_type = @visit_type)
        AND (@event_status IS NULL OR event_status = @event_status)
        ORDER BY event_date DESC, event_time DESC, id DESC",
            command =>
            {
                command.Parameters.AddWithValue("@from_date", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@to_date", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@event_type", (object?)eventType ?? DBNull.Value);
                command.Parameters.AddWithValue("@visit_type", (object?)visitType ?? DBNull.Value);
                command.Parameters.AddWithValue("@event_status", (object?)status ?? DBNull.Value);
            });
    }

    /// <summary>
    /// Every event still in Scheduled status, past ones included, earliest first, with the name of
    /// the member it is for (the household's primary name when no member is set).
    /// </summary>
    public static IReadOnlyList<AppointmentRow> GetAppointmentsScheduled(SqliteConnection connection)
    {
        var rows = new List<AppointmentRow>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT se.id, se.household_id, se.event_date, se.event_time,
               m.first_name, m.last_name, h.primary_name, se.notes
        FROM service_events se
        INNER JOIN households h ON h.id = se.household_id
        LEFT JOIN household_members m ON m.id = se.scheduled_for_member_id
        WHERE se.event_status = @event_status
        ORDER BY se.event_date, se.event_time, se.id", connection);
            command.Parameters.AddWithValue("@event_status", "Scheduled");

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var date = ParseDate(reader.GetString(2));
                var time = ParseTime(reader.GetString(3));
                var memberName = reader.IsDBNull(4)
                    ? reader.GetString(6)
                    : $"{reader.GetString(4)} {reader.GetString(5)}".Trim();

                rows.Add(new AppointmentRow
                {
                    Id = reader.GetInt32(0),
                    HouseholdId = reader.GetInt32(1),
                    ScheduledAt = date.Add(time.ToTimeSpan()),
                    MemberName = memberName,
                    Notes = reader.IsDBNull(7) ? null : reader.GetString(7)
                });
            }
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return rows;
    }

    /// <summary>
    /// One self-serve visit per household per day: true when the household already has a Completed
    /// SelfServe event on the date part of <paramref name="date"/>.
    /// </summary>
    public static bool HasSelfServeForHouseholdOnDate(SqliteConnection connection, int householdId, DateTime date)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT EXISTS (
            SELECT 1 FROM service_events
            WHERE household_id = @household_id
            AND event_type = 'SelfServe'
            AND event_status = 'Completed'
            AND event_date = @event_date
        )", connection);
            command.Parameters.AddWithValue("@household_id", householdId);
            command.Parameters.AddWithValue("@event_date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            return Convert.ToInt64(command.ExecuteScalar()) != 0;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Unlinks events from the given members (scheduled_for_member_id becomes NULL), so those
    /// member rows can be deleted while the events themselves stay in the history.
    /// </summary>
    public static void ClearScheduledForMemberIds(SqliteConnection connection, IEnumerable<int> memberIds)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        UPDATE service_events
        SET scheduled_for_member_id = NULL
        WHERE scheduled_for_member_id = @member_id", connection);
            var memberIdParameter = command.Parameters.Add("@member_id", SqliteType.Integer);

            foreach (var memberId in memberIds)
            {
                memberIdParameter.Value = memberId;
                command.ExecuteNonQuery();
            }
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Number of distinct households with a Completed event in the month.
    /// </summary>
    public static int GetUniqueHouseholdsServedForMonth(SqliteConnection connection, int year, int month)
    {
        return ScalarForMonth(connection, year, month, @"
        SELECT COUNT(DISTINCT household_id)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date >= @start_date AND event_date <= @end_date");
    }

    /// <summary>
    /// Number of Completed events in the month.
    /// </summary>
    public static int GetCompletedServicesForMonth(SqliteConnection connection, int year, int month)
    {
        return ScalarForMonth(connection, year, month, @"
        SELECT COUNT(*)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date >= @start_date AND event_date <= @end_date");
    }

    /// <summary>
    /// Number of households whose first Completed event ever falls in the month.
    /// </summary>
    public static int GetNewHouseholdsThisMonthCount(SqliteConnection connection, int year, int month)
    {
        return ScalarForMonth(connection, year, month, @"
        SELECT COUNT(*) FROM (
            SELECT household_id, MIN(event_date) AS first_date
            FROM service_events
            WHERE event_status = 'Completed'
            GROUP BY household_id
        ) firsts
        WHERE first_date >= @start_date AND first_date <= @end_date");
    }

    /// <summary>
    /// Households served (Completed) on the date whose first Completed event is that date.
    /// </summary>
    public static int GetNewHouseholdsForPantryDay(SqliteConnection connection, DateOnly date)
    {
        return ScalarForDate(connection, date, @"
        SELECT COUNT(DISTINCT se.household_id)
        FROM service_events se
        WHERE se.event_status = 'Completed'
        AND se.event_date = @event_date
        AND NOT EXISTS (
            SELECT 1 FROM service_events earlier
            WHERE earlier.household_id = se.household_id
            AND earlier.event_status = 'Completed'
            AND earlier.event_date < @event_date
        )");
    }

    /// <summary>
    /// Households served (Completed) on the date that also had a Completed event before it.
    /// Together with <see cref="GetNewHouseholdsForPantryDay"/> this adds up to the households
    /// served that day.
    /// </summary>
    public static int GetReturningHouseholdsForPantryDay(SqliteConnection connection, DateOnly date)
    {
        return ScalarForDate(connection, date, @"
        SELECT COUNT(DISTINCT se.household_id)
        FROM service_events se
        WHERE se.event_status = 'Completed'
        AND se.event_date = @event_date
        AND EXISTS (
            SELECT 1 FROM service_events earlier
            WHERE earlier.household_id = se.household_id
            AND earlier.event_status = 'Completed'
            AND earlier.event_date < @event_date
        )");
    }

    /// <summary>
    /// Distinct households served per visit type in the month; a missing visit type is reported
    /// as "Not Specified".
    /// </summary>
    public static IReadOnlyList<(string VisitType, int Households)> GetVisitTypeDistributionForMonth(
        SqliteConnection c, int year, int month)
    {
        return LabelCountsForMonth(c, year, month, @"
        SELECT COALESCE(NULLIF(TRIM(visit_type), ''), 'Not Specified') AS label,
               COUNT(DISTINCT household_id)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date >= @start_date AND event_date <= @end_date
        GROUP BY label
        ORDER BY label");
    }

    /// <summary>
    /// Distinct households served per event type (stored value, e.g. "PantryDay") in the month.
    /// </summary>
    public static IReadOnlyList<(string EventType, int Households)> GetEventTypeDistributionForMonth(
        SqliteConnection c, int year, int month)
    {
        return LabelCountsForMonth(c, year, month, @"
        SELECT event_type AS label, COUNT(DISTINCT household_id)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date >= @start_date AND event_date <= @end_date
        GROUP BY label
        ORDER BY label");
    }

    /// <summary>
    /// For each active pantry day of the month with at least one Completed event, the number of
    /// distinct households served that day, in date order.
    /// </summary>
    public static IReadOnlyList<(DateOnly PantryDate, int Households)> GetPantryDayVolumesForMonth(
        SqliteConnection connection, int year, int month)
    {
        return LabelCountsForMonth(connection, year, month, @"
        SELECT pd.pantry_date, COUNT(DISTINCT se.household_id)
        FROM pantry_days pd
        INNER JOIN service_events se ON se.event_date = pd.pantry_date
        WHERE pd.is_active = 1
        AND se.event_status = 'Completed'
        AND pd.pantry_date >= @start_date AND pd.pantry_date <= @end_date
        GROUP BY pd.pantry_date
        ORDER BY pd.pantry_date")
            .Select(row => (DateOnly.ParseExact(row.Label, "yyyy-MM-dd", CultureInfo.InvariantCulture), row.Count))
            .ToList();
    }

    /// <summary>
    /// For each day of the month with at least one Completed event, the day number (1-31) and the
    /// number of distinct households served that day.
    /// </summary>
    public static IReadOnlyList<(int Day, int Households)> GetServiceVolumeByDay(
        SqliteConnection connection, int year, int month)
    {
        return LabelCountsForMonth(connection, year, month, @"
        SELECT event_date, COUNT(DISTINCT household_id)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date >= @start_date AND event_date <= @end_date
        GROUP BY event_date
        ORDER BY event_date")
            .Select(row => (DateOnly.ParseExact(row.Label, "yyyy-MM-dd", CultureInfo.InvariantCulture).Day, row.Count))
            .ToList();
    }

    private static List<ServiceEvent> Query(SqliteConnection connection, string sql, Action<SqliteCommand> addParameters)
    {
        var events = new List<ServiceEvent>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(sql, connection);
            addParameters(command);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                events.Add(MapFromReader(reader));
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return events;
    }

    /// <summary>
    /// Runs a COUNT query whose range is bound to @start_date and @end_date, the first and last day
    /// of the month.
    /// </summary>
    private static int ScalarForMonth(SqliteConnection connection, int year, int month, string sql)
    {
        var (startStr, endStr) = MonthBounds(year, month);

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@start_date", startStr);
            command.Parameters.AddWithValue("@end_date", endStr);
            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Runs a COUNT query whose day is bound to @event_date.
    /// </summary>
    private static int ScalarForDate(SqliteConnection connection, DateOnly date, string sql)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@event_date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Runs a query returning (text, count) rows for the month bound to @start_date and @end_date.
    /// </summary>
    private static List<(string Label, int Count)> LabelCountsForMonth(
        SqliteConnection connection, int year, int month, string sql)
    {
        var (startStr, endStr) = MonthBounds(year, month);
        var items = new List<(string Label, int Count)>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@start_date", startStr);
            command.Parameters.AddWithValue("@end_date", endStr);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                items.Add((reader.GetString(0), reader.GetInt32(1)));
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return items;
    }

    /// <summary>
    /// First and last day of the month as yyyy-MM-dd text. An invalid month or year throws.
    /// </summary>
    private static (string Start, string End) MonthBounds(int year, int month)
    {
        var start = new DateOnly(year, month, 1);
        var end = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        return (start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    private static void AddEventParameters(SqliteCommand command, ServiceEvent serviceEvent)
    {
        command.Parameters.AddWithValue("@household_id", serviceEvent.HouseholdId);
        command.Parameters.AddWithValue("@event_type", serviceEvent.EventType);
        command.Parameters.AddWithValue("@event_status", serviceEvent.EventStatus);
        command.Parameters.AddWithValue("@event_date", serviceEvent.EventDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@event_time", serviceEvent.EventTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@override_reason", (object?)serviceEvent.OverrideReason ?? DBNull.Value);
        command.Parameters.AddWithValue("@notes", (object?)serviceEvent.Notes ?? DBNull.Value);
        command.Parameters.AddWithValue("@visit_type", (object?)serviceEvent.VisitType ?? DBNull.Value);
        command.Parameters.AddWithValue("@scheduled_for_member_id", (object?)serviceEvent.ScheduledForMemberId ?? DBNull.Value);
    }

    private static DateTime ParseDate(string text) =>
        DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static TimeOnly ParseTime(string text) =>
        TimeOnly.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Column ordinals follow <see cref="SelectColumns"/>.
    /// </summary>
    private static ServiceEvent MapFromReader(SqliteDataReader reader)
    {
        return new ServiceEvent
        {
            Id = reader.GetInt32(0),
            HouseholdId = reader.GetInt32(1),
            EventType = reader.GetString(2),
            EventStatus = reader.GetString(3),
            EventDate = ParseDate(reader.GetString(4)),
            EventTime = ParseTime(reader.GetString(5)),
            OverrideReason = reader.IsDBNull(6) ? null : reader.GetString(6),
            Notes = reader.IsDBNull(7) ? null : reader.GetString(7),
            VisitType = reader.IsDBNull(8) ? null : reader.GetString(8),
            ScheduledForMemberId = reader.IsDBNull(9) ? null : reader.GetInt32(9),
            CreatedAt = DateTime.Parse(reader.GetString(10), CultureInfo.InvariantCulture)
        };
    }
}
