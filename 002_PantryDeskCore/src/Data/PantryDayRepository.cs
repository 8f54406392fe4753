/*
 * Each query selects the same four pantry_days columns in the same order, so every row is turned
 * into a PantryDay by position in MapFromReader. Create inserts a row and then reads back its id,
 * and Delete removes a row by id. Dates are always bound as invariant yyyy-MM-dd text, so plain
 * text comparison and ORDER BY on pantry_date follow calendar order.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Models;

namespace PantryDeskCore.Data;

/// <summary>
/// Reads and writes pantry_days rows. pantry_date is stored as yyyy-MM-dd text. A caller-opened
/// connection is left open; one opened here is closed again on return.
/// </summary>
public static class PantryDayRepository
{
    /// <summary>
    /// All pantry days, oldest first.
    /// </summary>
    public static IReadOnlyList<PantryDay> GetAll(SqliteConnection connection)
    {
        var days = new List<PantryDay>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT id, pantry_date, is_active, notes
        FROM pantry_days
        ORDER BY pantry_date", connection);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                days.Add(MapFromReader(reader));
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return days;
    }

    /// <summary>
    /// The pantry day on the date part of <paramref name="date"/>, or null when there is none.
    /// </summary>
    public static PantryDay? GetByDate(SqliteConnection connection, DateTime date)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT id, pantry_date, is_active, notes
        FROM pantry_days
        WHERE pantry_date = @pantry_date", connection);
            // Only the date part is formatted, so any time of day is ignored: 2024-03-13 15:30
            // binds as "2024-03-13" and must equal the stored text exactly.
            command.Parameters.AddWithValue("@pantry_date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            using var reader = command.ExecuteReader();
            // At most one row is read, and a date with no row gives null.
            return reader.Read() ? MapFromReader(reader) : null;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// The latest <paramref name="count"/> active pantry days on or before today, newest first.
    /// </summary>
    public static IReadOnlyList<PantryDay> GetRecentUpToToday(SqliteConnection connection, int count)
    {
        var days = new List<PantryDay>();
        // Uses today's local date. Because yyyy-MM-dd text sorts in date order, the <= test
        // includes today: a day stored as "2024-03-13" is returned when today is 2024-03-13 but
        // not when it is 2024-03-12.
        var todayStr = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT id, pantry_date, is_active, notes
        FROM pantry_days
        WHERE is_active = 1
        AND pantry_date <= @today
        ORDER BY pantry_date DESC
        LIMIT @count", connection);
            command.Parameters.AddWithValue("@today", todayStr);
            // The count is bound straight to LIMIT, so 0 returns an empty list. In SQLite a
            // negative LIMIT puts no cap on the rows.
            command.Parameters.AddWithValue("@count", count);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                days.Add(MapFromReader(reader));
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return days;
    }

    /// <summary>
    /// Inserts the pantry day and sets its Id to the new row id.
    /// </summary>
    public static void Create(SqliteConnection connection, PantryDay pantryDay)
    {
        // The creation time is taken in UTC before the connection is opened and stored as text
        // alongside the row.
        var createdAtStr = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        INSERT INTO pantry_days (pantry_date, is_active, notes, created_at)
        VALUES (@pantry_date, @is_active, @notes, @created_at)", connection);
            command.Parameters.AddWithValue("@pantry_date", pantryDay.PantryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@is_active", pantryDay.IsActive ? 1 : 0);
            command.Parameters.AddWithValue("@notes", (object?)pantryDay.Notes ?? DBNull.Value);
            command.Parameters.AddWithValue("@created_at", createdAtStr);
            command.ExecuteNonQuery();

            // last_insert_rowid is tracked per connection, so it must run on this same connection
            // after the insert to return the new row's id. The long it returns is narrowed to int.
            using var idCommand = new SqliteCommand("SELECT last_insert_rowid()", connection);
            pantryDay.Id = (int)(long)idCommand.ExecuteScalar()!;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Removes the row with this id. An id with no row deletes nothing and raises no error.
    /// </summary>
    public static void Delete(SqliteConnection connection, int id)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        DELETE FROM pantry_days WHERE id = @id", connection);
            command.Parameters.AddWithValue("@id", id);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Positions 0 to 3 match the column order of every SELECT above. ParseExact throws if the
    /// stored pantry_date is not exactly yyyy-MM-dd, and any non-zero is_active reads as true.
    /// </summary>
    private static PantryDay MapFromReader(SqliteDataReader reader)
    {
        return new PantryDay
        {
            Id = reader.GetInt32(0),
            PantryDate = DateTime.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
            IsActive = reader.GetInt32(2) != 0,
            Notes = reader.IsDBNull(3) ? null : reader.GetString(3)
        };
    }
}
