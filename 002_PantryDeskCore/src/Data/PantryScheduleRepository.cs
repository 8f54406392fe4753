/*
 * Maps schedule objects to and from pantry_schedules rows. GetAll reads rows in id order and turns
 * the comma-separated columns into integer lists with ParseNumberList. Create and Update both bind
 * their values through AddScheduleParameters, which writes those lists back as text with
 * FormatNumberList, so reading and writing use the same invariant-culture format. Each public
 * method notes whether the connection was already open before it runs, and in its finally block
 * closes only a connection it opened itself.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Models;

namespace PantryDeskCore.Data;

/// <summary>
/// Reads and writes pantry_schedules rows. day_of_week holds the <see cref="DayOfWeek"/> number
/// (0 = Sunday); active_months and occurrences hold comma-separated numbers, e.g. "5,6" and "2,4".
/// A caller-opened connection is left open; one opened here is closed again on return.
/// </summary>
public static class PantryScheduleRepository
{
    public static IReadOnlyList<PantrySchedule> GetAll(SqliteConnection connection)
    {
        var schedules = new List<PantrySchedule>();

        // The state is captured before opening so the finally block can tell a caller's
        // connection, which must stay open, from one opened here.
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT id, name, day_of_week, active_months, occurrences, time_slot
        FROM pantry_schedules
        ORDER BY id", connection);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The stored day number is cast straight to the enum, so 3 reads back as
                // Wednesday.
                schedules.Add(new PantrySchedule
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    DayOfWeek = (DayOfWeek)reader.GetInt32(2),
                    ActiveMonths = ParseNumberList(reader.GetString(3)),
                    Occurrences = ParseNumberList(reader.GetString(4)),
                    TimeSlot = reader.GetString(5)
                });
            }
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return schedules;
    }

    /// <summary>
    /// Inserts the schedule and sets its Id to the new row id.
    /// </summary>
    public static void Create(SqliteConnection connection, PantrySchedule schedule)
    {
        // created_at is written only on insert; Update never touches it.
        var createdAtStr = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        INSERT INTO pantry_schedules (
            name, day_of_week, active_months, occurrences, time_slot, created_at
        )
        VALUES (
            @name, @day_of_week, @active_months, @occurrences, @time_slot, @created_at
        )", connection);
            AddScheduleParameters(command, schedule);
            command.Parameters.AddWithValue("@created_at", createdAtStr);
            command.ExecuteNonQuery();

            // last_insert_rowid is tracked per connection, so it must run on this same connection
            // right after the INSERT. SQLite returns it as a long, which is unboxed and then
            // narrowed to int.
            using var idCommand = new SqliteCommand("SELECT last_insert_rowid()", connection);
            schedule.Id = (int)(long)idCommand.ExecuteScalar()!;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    public static void Update(SqliteConnection connection, PantrySchedule schedule)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        UPDATE pantry_schedules
        SET name = @name,
            day_of_week = @day_of_week,
            active_months = @active_months,
            occurrences = @occurrences,
            time_slot = @time_slot
        WHERE id = @id", connection);
            // Update binds the same shared parameters as Create and adds @id, so the SET columns
            // and the parameter names must stay in step with AddScheduleParameters.
            AddScheduleParameters(command, schedule);
            command.Parameters.AddWithValue("@id", schedule.Id);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Removes the schedule only; pantry days already generated from it are left to the calendar
    /// rebuild.
    /// </summary>
    public static void Delete(SqliteConnection connection, int id)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        DELETE FROM pantry_schedules WHERE id = @id", connection);
            command.Parameters.AddWithValue("@id", id);
            // An id that matches no row deletes nothing and raises no error.
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// The stored text form of a month or occurrence list, e.g. [2, 4] gives "2,4".
    /// </summary>
    internal static string FormatNumberList(IEnumerable<int> numbers)
    {
        // An empty list gives an empty string, which ParseNumberList reads back as an empty list.
        return string.Join(",", numbers.Select(n => n.ToString(CultureInfo.InvariantCulture)));
    }

    private static List<int> ParseNumberList(string text)
    {
        // Blank pieces are dropped and spaces trimmed, so " 2, ,4" parses to [2, 4] and an empty
        // string to an empty list. A piece that is not an integer makes int.Parse throw a
        // FormatException.
        return text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => int.Parse(part, CultureInfo.InvariantCulture))
            .ToList();
    }

    private static void AddScheduleParameters(SqliteCommand command, PantrySchedule schedule)
    {
        command.Parameters.AddWithValue("@name", schedule.Name);
        // The enum is stored as its number, the same value GetAll casts back.
        command.Parameters.AddWithValue("@day_of_week", (int)schedule.DayOfWeek);
        command.Parameters.AddWithValue("@active_months", FormatNumberList(schedule.ActiveMonths));
        command.Parameters.AddWithValue("@occurrences", FormatNumberList(schedule.Occurrences));
        command.Parameters.AddWithValue("@time_slot", schedule.TimeSlot);
    }
}
