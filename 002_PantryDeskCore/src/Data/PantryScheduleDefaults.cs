using Microsoft.Data.Sqlite;

namespace PantryDeskCore.Data;

/// <summary>
/// The starting pantry-day schedule of a new database, which the admin can edit or remove under
/// Pantry Settings.
/// </summary>
public static class PantryScheduleDefaults
{
    // Every month, on the 2nd and 4th Wednesday, from noon to 3 PM.
    private const string Name = "Pantry Day";
    private const DayOfWeek Day = DayOfWeek.Wednesday;
    private static readonly int[] ActiveMonths = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
    private static readonly int[] Occurrences = { 2, 4 };
    private const string TimeSlot = "Noon-3PM";

    /// <summary>
    /// Inserts the default schedule when pantry_schedules has no rows; otherwise changes nothing.
    /// Runs on the caller's open connection and transaction.
    /// </summary>
    public static void SeedIfEmpty(SqliteConnection connection, SqliteTransaction transaction)
    {
        using (var countCommand = new SqliteCommand(
            "SELECT COUNT(*) FROM pantry_schedules", connection, transaction))
        {
            if (Convert.ToInt32(countCommand.ExecuteScalar()) > 0)
                return;
        }

        using var command = new SqliteCommand(@"
        INSERT INTO pantry_schedules (
            name, day_of_week, active_months, occurrences, time_slot, created_at
        )
        VALUES (
            @name, @day_of_week, @active_months, @occurrences, @time_slot, @created_at
        )", connection, transaction);
        command.Parameters.AddWithValue("@name", Name);
        command.Parameters.AddWithValue("@day_of_week", (int)Day);
        command.Parameters.AddWithValue("@active_months", PantryScheduleRepository.FormatNumberList(ActiveMonths));
        command.Parameters.AddWithValue("@occurrences", PantryScheduleRepository.FormatNumberList(Occurrences));
        command.Parameters.AddWithValue("@time_slot", TimeSlot);
        command.Parameters.AddWithValue("@created_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
        command.ExecuteNonQuery();
    }
}
