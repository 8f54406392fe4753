/*
 * Stores and reads one row of deck tally averages per calendar month, keyed by year and month. Get
 * turns the matching row into a DeckStatsMonthly and Upsert writes one, so a month has no stored
 * averages until Upsert has run for it. Neither method checks the range of year or month; both go
 * straight into SQL parameters.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Models;

namespace PantryDeskCore.Data;

/// <summary>
/// Reads and writes the per-month deck tally averages (deck_stats_monthly, one row per year and
/// month). A caller-opened connection is left open; one opened here is closed again on return.
/// </summary>
public static class DeckStatsRepository
{
    /// <summary>
    /// The stored averages for the month, or null when none were entered.
    /// </summary>
    public static DeckStatsMonthly? Get(SqliteConnection connection, int year, int month)
    {
        // Records the caller's connection state so the finally block closes only a connection this
        // method opened, leaving a caller's open connection usable for further work.
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT year, month, household_total_avg, infant_avg, child_avg, adult_avg, senior_avg, page_count
        FROM deck_stats_monthly
        WHERE year = @year AND month = @month", connection);
            command.Parameters.AddWithValue("@year", year);
            command.Parameters.AddWithValue("@month", month);

            using var reader = command.ExecuteReader();
            // A month that was never entered gives null rather than a record of zero averages.
            if (!reader.Read())
                return null;

            // Ordinals follow the SELECT column order, so reordering the SELECT list shifts every
            // index here; page_count is the one column tested for NULL and comes back as a null
            // PageCount.
            return new DeckStatsMonthly
            {
                Year = reader.GetInt32(0),
                Month = reader.GetInt32(1),
                HouseholdTotalAvg = reader.GetDouble(2),
                InfantAvg = reader.GetDouble(3),
                ChildAvg = reader.GetDouble(4),
                AdultAvg = reader.GetDouble(5),
                SeniorAvg = reader.GetDouble(6),
                PageCount = reader.IsDBNull(7) ? null : reader.GetInt32(7)
            };
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Inserts the month's averages, or replaces them when the month already has a row.
    /// </summary>
    public static void Upsert(SqliteConnection connection, DeckStatsMonthly stats)
    {
        // Taken in UTC at second precision with a literal Z suffix, once per call, so insert and
        // update paths store the same text.
        var updatedAtStr = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            // ON CONFLICT(year, month) needs a unique index or constraint on those two columns; a
            // second save for a month overwrites every average, page_count and updated_at.
            using var command = new SqliteCommand(@"
        INSERT INTO deck_stats_monthly (
            year, month, household_total_avg, infant_avg, child_avg, adult_avg, senior_avg,
            page_count, updated_at
        )
        VALUES (
            @year, @month, @household_total_avg, @infant_avg, @child_avg, @adult_avg, @senior_avg,
            @page_count, @updated_at
        )
        ON CONFLICT(year, month) DO UPDATE SET
            household_total_avg = @household_total_avg,
            infant_avg = @infant_avg,
            child_avg = @child_avg,
            adult_avg = @adult_avg,
            senior_avg = @senior_avg,
            page_count = @page_count,
            updated_at = @updated_at", connection);
            command.Parameters.AddWithValue("@year", stats.Year);
            command.Parameters.AddWithValue("@month", stats.Month);
            command.Parameters.AddWithValue("@household_total_avg", stats.HouseholdTotalAvg);
            command.Parameters.AddWithValue("@infant_avg", stats.InfantAvg);
            command.Parameters.AddWithValue("@child_avg", stats.ChildAvg);
            command.Parameters.AddWithValue("@adult_avg", stats.AdultAvg);
            command.Parameters.AddWithValue("@senior_avg", stats.SeniorAvg);
            // A null PageCount is sent as DBNull.Value, stored as SQL NULL, and read back by Get
            // as null.
            command.Parameters.AddWithValue("@page_count", (object?)stats.PageCount ?? DBNull.Value);
            command.Parameters.AddWithValue("@updated_at", updatedAtStr);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }
}
