/*
 * Static repository that reads and writes rows of the household_notes table through a
 * caller-supplied SQLite connection. Each method opens the connection only if it was not already
 * open and closes it only in that case, so a caller can hold one open connection across several
 * calls. Both reads map rows through one shared mapper, and writes store dates as text: expiration
 * as yyyy-MM-dd and created time at second resolution.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Models;

namespace PantryDeskCore.Data;

public static class HouseholdNoteRepository
{
    /// <summary>
    /// Returns every note for the household, newest first, or an empty list when it has none.
    /// </summary>
    public static IReadOnlyList<HouseholdNote> GetByHouseholdId(SqliteConnection connection, int householdId)
    {
        var notes = new List<HouseholdNote>();

        var wasClosed = connection.State != System.Data.ConnectionState.Open;
        if (wasClosed) connection.Open();

        try
        {
            // created_at is kept only to the second, so id DESC breaks ties between notes made in
            // the same second.
            using var cmd = new SqliteCommand(@"
        SELECT id, household_id, content, show_on_checkin, expiration_date, created_at
        FROM household_notes
        WHERE household_id = @household_id
        ORDER BY created_at DESC, id DESC", connection);
            cmd.Parameters.AddWithValue("@household_id", householdId);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                notes.Add(MapFromReader(reader));
        }
        finally { if (wasClosed) connection.Close(); }

        return notes;
    }

    /// <summary>
    /// Notes flagged for check-in display, excluding expired ones.
    /// </summary>
    public static IReadOnlyList<HouseholdNote> GetActiveCheckInAlerts(SqliteConnection connection, int householdId)
    {
        var notes = new List<HouseholdNote>();
        // Because yyyy-MM-dd text sorts in date order, the query can compare it with the stored
        // string directly.
        var today = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");

        var wasClosed = connection.State != System.Data.ConnectionState.Open;
        if (wasClosed) connection.Open();

        try
        {
            // The strict > means a note stops showing on its expiration day: with today
            // 2024-05-10, a note expiring 2024-05-10 is left out but one expiring 2024-05-11 is
            // kept. Notes with no expiration always pass.
            using var cmd = new SqliteCommand(@"
        SELECT id, household_id, content, show_on_checkin, expiration_date, created_at
        FROM household_notes
        WHERE household_id = @household_id
          AND show_on_checkin = 1
          AND (expiration_date IS NULL OR expiration_date > @today)
        ORDER BY created_at DESC, id DESC", connection);
            cmd.Parameters.AddWithValue("@household_id", householdId);
            cmd.Parameters.AddWithValue("@today", today);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                notes.Add(MapFromReader(reader));
        }
        finally { if (wasClosed) connection.Close(); }

        return notes;
    }

    /// <summary>
    /// Inserts the note and returns the same instance with Id and CreatedAt filled in.
    /// </summary>
    public static HouseholdNote Create(SqliteConnection connection, HouseholdNote note)
    {
        // A CreatedAt left at its default is replaced by the current UTC time, which is also
        // written back to the note.
        var createdAt = note.CreatedAt == default ? DateTime.UtcNow : note.CreatedAt;
        var createdAtStr = createdAt.ToString("yyyy-MM-ddTHH:mm:ssZ");

        var wasClosed = connection.State != System.Data.ConnectionState.Open;
        if (wasClosed) connection.Open();

        try
        {
            using var cmd = new SqliteCommand(@"
        INSERT INTO household_notes (
            household_id, content, show_on_checkin, expiration_date, created_at
        )
        VALUES (
            @household_id, @content, @show_on_checkin, @expiration_date, @created_at
        )", connection);

            cmd.Parameters.AddWithValue("@household_id", note.HouseholdId);
            cmd.Parameters.AddWithValue("@content", note.Content);
            cmd.Parameters.AddWithValue("@show_on_checkin", note.ShowOnCheckIn ? 1 : 0);
            cmd.Parameters.AddWithValue("@expiration_date",
                note.ExpirationDate == null ? DBNull.Value : note.ExpirationDate.Value.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@created_at", createdAtStr);

            cmd.ExecuteNonQuery();

            // last_insert_rowid is tracked per connection, so it must run on this connection
            // before the finally block closes it.
            using var idCmd = new SqliteCommand("SELECT last_insert_rowid()", connection);
            var newId = (long)idCmd.ExecuteScalar()!;
            note.Id = (int)newId;
            note.CreatedAt = createdAt;

            return note;
        }
        finally { if (wasClosed) connection.Close(); }
    }

    /// <summary>
    /// Rewrites only content, check-in flag and expiration. household_id and created_at stay as
    /// first inserted. An id with no row changes nothing and raises no error.
    /// </summary>
    public static void Update(SqliteConnection connection, HouseholdNote note)
    {
        var wasClosed = connection.State != System.Data.ConnectionState.Open;
        if (wasClosed) connection.Open();

        try
        {
            using var cmd = new SqliteCommand(@"
        UPDATE household_notes
        SET content = @content,
            show_on_checkin = @show_on_checkin,
            expiration_date = @expiration_date
        WHERE id = @id", connection);

            cmd.Parameters.AddWithValue("@id", note.Id);
            cmd.Parameters.AddWithValue("@content", note.Content);
            cmd.Parameters.AddWithValue("@show_on_checkin", note.ShowOnCheckIn ? 1 : 0);
            cmd.Parameters.AddWithValue("@expiration_date",
                note.ExpirationDate == null ? DBNull.Value : note.ExpirationDate.Value.ToString("yyyy-MM-dd"));

            cmd.ExecuteNonQuery();
        }
        finally { if (wasClosed) connection.Close(); }
    }

    /// <summary>
    /// Deleting an id that does not exist affects no rows and raises no error.
    /// </summary>
    public static void Delete(SqliteConnection connection, int id)
    {
        var wasClosed = connection.State != System.Data.ConnectionState.Open;
        if (wasClosed) connection.Open();

        try
        {
            using var cmd = new SqliteCommand(@"
        DELETE FROM household_notes WHERE id = @id", connection);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        finally { if (wasClosed) connection.Close(); }
    }

    /// <summary>
    /// Column ordinals follow the SELECT order used in both read queries, so those queries must
    /// keep that column order.
    /// </summary>
    private static HouseholdNote MapFromReader(SqliteDataReader reader)
    {
        DateOnly? expiration = null;
        // A NULL expiration maps to a null DateOnly, matching how Create and Update store a
        // missing date.
        if (!reader.IsDBNull(4))
            expiration = DateOnly.Parse(reader.GetString(4));

        return new HouseholdNote
        {
            Id = reader.GetInt32(0),
            HouseholdId = reader.GetInt32(1),
            Content = reader.GetString(2),
            ShowOnCheckIn = reader.GetInt32(3) != 0,
            ExpirationDate = expiration,
            CreatedAt = DateTime.Parse(reader.GetString(5))
        };
    }
}
