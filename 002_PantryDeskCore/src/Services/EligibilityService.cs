using System.Globalization;
using Microsoft.Data.Sqlite;

namespace PantryDeskCore.Services;

/// <summary>
/// Monthly visit limit: a household is eligible while it has no completed visit in the same
/// calendar month whose visit type counts toward the limit. Deck-only (self-serve) visits do not
/// count, so they neither use up nor need eligibility.
/// </summary>
public static class EligibilityService
{
    private const string DeckOnlyVisitType = "Deck Only";

    public static string GetEligibilityDisplayText(bool isEligible) =>
        isEligible ? "Eligible" : "Ineligible";

    /// <summary>
    /// Every visit type except "Deck Only" counts; a missing visit type counts too, so an old row
    /// without one is not ignored.
    /// </summary>
    public static bool VisitTypeCountsTowardMonthlyLimit(string? visitType) =>
        !string.Equals(visitType?.Trim(), DeckOnlyVisitType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What the form shows: a completed visit of a type that does not count is always eligible;
    /// otherwise the household's own eligibility applies.
    /// </summary>
    public static bool IsEligibleForVisitDisplay(bool isEligible, string? status, string? visitType)
    {
        if (status == "Completed" && !VisitTypeCountsTowardMonthlyLimit(visitType))
        {
            return true;
        }

        return isEligible;
    }

    public static bool IsEligibleThisMonth(SqliteConnection connection, int householdId, DateTime date) =>
        CountCountingVisitsInMonth(connection, householdId, date, null) == 0;

    /// <summary>
    /// Same as IsEligibleThisMonth, but the given event is left out, so an edited event does not
    /// count against itself.
    /// </summary>
    public static bool IsEligibleThisMonthExcludingEvent(SqliteConnection connection, int householdId, DateTime date, int excludeEventId) =>
        CountCountingVisitsInMonth(connection, householdId, date, excludeEventId) == 0;

    private static int CountCountingVisitsInMonth(SqliteConnection connection, int householdId, DateTime date, int? excludeEventId)
    {
        var monthStart = new DateOnly(date.Year, date.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT COUNT(*)
        FROM service_events
        WHERE household_id = $household_id
        AND event_status = 'Completed'
        AND event_date >= $start_date AND event_date <= $end_date
        AND COALESCE(visit_type, '') <> $deck_only
        AND ($exclude_id IS NULL OR id <> $exclude_id)", connection);
            command.Parameters.AddWithValue("$household_id", householdId);
            command.Parameters.AddWithValue("$start_date", monthStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$end_date", monthEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$deck_only", DeckOnlyVisitType);
            command.Parameters.AddWithValue("$exclude_id", (object?)excludeEventId ?? DBNull.Value);

            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt32(result, CultureInfo.InvariantCulture) : 0;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }
}
