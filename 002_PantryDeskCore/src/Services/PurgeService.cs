/*
 * Finds households that have no completed service event inside a retention window of whole
 * reporting periods, and then either counts what removing them would take (GetPurgePreview) or
 * deletes them (ExecutePurgeCore). Both paths first open the connection if needed through
 * EnsureOpen, then call ComputeRetentionWindow. That method turns years-to-keep plus a reset month
 * and day into an inclusive date range, falling back to the config table when the month or day
 * passed in is unusable. The delete path runs the selection and every delete in a single
 * transaction, which is rolled back and rethrown on any exception. The preview and
 * ExecutePurgeAsAdmin require admin permission; ExecutePurgeForMaintenance does not check it.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Security;

namespace PantryDeskCore.Services;

public static class PurgeService
{
    /// <summary>
    /// Config keys read only when the caller passes a month outside 1–12 or a day of zero or less.
    /// </summary>
    private const string ConfigKeyResetMonth = "reporting_period_start_month";
    private const string ConfigKeyResetDay = "reporting_period_start_day";

    /// <summary>
    /// Measures how much data would be removed without deleting anything.
    /// </summary>
    public static PurgePreviewResult GetPurgePreview(SqliteConnection connection, int yearsToKeep, int resetMonth, int resetDay)
    {
        PermissionChecker.RequireAdmin();
        if (connection is null) throw new ArgumentNullException(nameof(connection));
        if (yearsToKeep < 1) throw new ArgumentOutOfRangeException(nameof(yearsToKeep));

        EnsureOpen(connection);

        // The preview uses the same window calculation as the purge, so both select the same
        // households when run on the same day with the same arguments.
        var (windowStart, windowEnd, retainedPeriods) = ComputeRetentionWindow(connection, yearsToKeep, resetMonth, resetDay);
        // The window bounds are passed as yyyy-MM-dd text, so the SQL comparisons on event_date
        // are textual and follow date order only for values in this same form.
        var startDateText = windowStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var endDateText = windowEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var purgeHouseholdIds = new List<int>();
        var purgedHouseholdCodes = new List<string>();

        // The LEFT JOIN with "s.id IS NULL" keeps only households with no completed event in the
        // window. Events outside the window, or with any other status, do not keep a household.
        using (var selectCmd = new SqliteCommand(@"
SELECT h.id, h.household_code
FROM households h
LEFT JOIN service_events s
  ON s.household_id = h.id
 AND s.event_status = 'Completed'
 AND s.event_date >= @start_date
 AND s.event_date <= @end_date
WHERE s.id IS NULL;
", connection))
        {
            selectCmd.Parameters.AddWithValue("@start_date", startDateText);
            selectCmd.Parameters.AddWithValue("@end_date", endDateText);

            using var reader = selectCmd.ExecuteReader();
            while (reader.Read())
            {
                var householdId = reader.GetInt32(0);
                // A household with a null code is still counted and selected, but it contributes
                // nothing to the code list.
                var householdCode = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                purgeHouseholdIds.Add(householdId);
                // Blank codes are left out, so the returned code list can be shorter than
                // HouseholdCount.
                if (!string.IsNullOrWhiteSpace(householdCode))
                    purgedHouseholdCodes.Add(householdCode);
            }
        }

        var serviceEventsRemoved = 0;
        var membersRemoved = 0;

        // The counts are skipped when nothing is selected, because an empty "IN ()" list is not
        // valid SQL.
        if (purgeHouseholdIds.Count > 0)
        {
            // Builds one named parameter per id; for example, three ids give "@h0, @h1, @h2". Each
            // command reuses this string but binds its own parameter values.
            var placeholders = string.Join(", ", purgeHouseholdIds.Select((_, i) => "@h" + i));

            using (var countEventsCmd = new SqliteCommand(
                $"SELECT COUNT(*) FROM service_events WHERE household_id IN ({placeholders});",
                connection))
            {
                for (var i = 0; i < purgeHouseholdIds.Count; i++)
                    countEventsCmd.Parameters.AddWithValue("@h" + i, purgeHouseholdIds[i]);
                var countObj = countEventsCmd.ExecuteScalar();
                // The null/DBNull guard leaves the count at zero if no scalar comes back.
                serviceEventsRemoved = countObj is null or DBNull
                    ? 0
                    : Convert.ToInt32(countObj, CultureInfo.InvariantCulture);
            }

            using (var countMembersCmd = new SqliteCommand(
                $"SELECT COUNT(*) FROM household_members WHERE household_id IN ({placeholders});",
                connection))
            {
                for (var i = 0; i < purgeHouseholdIds.Count; i++)
                    countMembersCmd.Parameters.AddWithValue("@h" + i, purgeHouseholdIds[i]);
                var countObj = countMembersCmd.ExecuteScalar();
                membersRemoved = countObj is null or DBNull
                    ? 0
                    : Convert.ToInt32(countObj, CultureInfo.InvariantCulture);
            }
        }

        // Ordinal sorting gives an order that does not depend on the current culture.
        purgedHouseholdCodes.Sort(StringComparer.Ordinal);

        // HouseholdIds is filled with household codes, not row ids.
        return new PurgePreviewResult
        {
            HouseholdCount = purgeHouseholdIds.Count,
            ServiceEventCount = serviceEventsRemoved,
            MemberCount = membersRemoved,
            HouseholdIds = purgedHouseholdCodes,
            RetainedPeriods = retainedPeriods
        };
    }

    /// <summary>
    /// Physically deletes households with no completed event inside the retention window.
    /// Requires administrator permissions.
    /// </summary>
    public static PurgeReport ExecutePurgeAsAdmin(SqliteConnection connection, int yearsToKeep, int resetMonth, int resetDay)
    {
        // The permission check runs before any database work starts.
        PermissionChecker.RequireAdmin();

        return ExecutePurgeCore(connection, yearsToKeep, resetMonth, resetDay);
    }

    /// <summary>
    /// Executes retention purge for maintenance workflows that are already authorized by outer command context.
    /// </summary>
    public static PurgeReport ExecutePurgeForMaintenance(SqliteConnection connection, int yearsToKeep, int resetMonth, int resetDay)
    {
        // No permission check here, unlike ExecutePurgeAsAdmin.
        return ExecutePurgeCore(connection, yearsToKeep, resetMonth, resetDay);
    }

    internal static PurgeReport ExecutePurgeCore(SqliteConnection connection, int yearsToKeep, int resetMonth, int resetDay)
    {
        if (connection is null) throw new ArgumentNullException(nameof(connection));
        if (yearsToKeep < 1) throw new ArgumentOutOfRangeException(nameof(yearsToKeep));

        EnsureOpen(connection);

        var (windowStart, windowEnd, retainedPeriods) = ComputeRetentionWindow(connection, yearsToKeep, resetMonth, resetDay);
        var startDateText = windowStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var endDateText = windowEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // The selection runs inside the same transaction as the deletes, so the rows removed are
        // the rows just selected on this connection.
        using var tx = connection.BeginTransaction();
        try
        {
            var purgeHouseholdIds = new List<int>();
            var purgedHouseholdCodes = new List<string>();

            using (var selectCmd = new SqliteCommand(@"
SELECT h.id, h.household_code
FROM households h
LEFT JOIN service_events s
  ON s.household_id = h.id
 AND s.event_status = 'Completed'
 AND s.event_date >= @start_date
 AND s.event_date <= @end_date
WHERE s.id IS NULL;
", connection, tx))
            {
                selectCmd.Parameters.AddWithValue("@start_date", startDateText);
                selectCmd.Parameters.AddWithValue("@end_date", endDateText);

                using var reader = selectCmd.ExecuteReader();
                while (reader.Read())
                {
                    var householdId = reader.GetInt32(0);
                    var householdCode = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                    purgeHouseholdIds.Add(householdId);
                    if (!string.IsNullOrWhiteSpace(householdCode))
                        purgedHouseholdCodes.Add(householdCode);
                }
            }

            // When nothing qualifies, the empty transaction is committed and a zero report is
            // returned before any "IN ()" list is built.
            if (purgeHouseholdIds.Count == 0)
            {
                tx.Commit();
                return new PurgeReport
                {
                    RunDateTime = DateTime.Now,
                    YearsToKeep = yearsToKeep,
                    RetainedPeriods = retainedPeriods,
                    HouseholdsPurged = 0,
                    ServiceEventsRemoved = 0,
                    MembersRemoved = 0,
                    PurgedHouseholdIds = Array.Empty<string>()
                }.ToReadOnly();
            }

            var placeholders = string.Join(", ", purgeHouseholdIds.Select((_, i) => "@h" + i));

            // Print lines are matched by household code, so lines for households with a null or
            // blank code are not removed by this call.
            IdCardPrintRepository.DeleteLinesByHouseholdCodes(connection, tx, purgedHouseholdCodes);

            int serviceEventsRemoved;
            // Service events and members go before the households rows that their household_id
            // points at.
            using (var deleteEventsCmd = new SqliteCommand($"DELETE FROM service_events WHERE household_id IN ({placeholders});", connection, tx))
            {
                for (var i = 0; i < purgeHouseholdIds.Count; i++)
                    deleteEventsCmd.Parameters.AddWithValue("@h" + i, purgeHouseholdIds[i]);
                // ExecuteNonQuery returns the number of rows affected, so the report counts rows
                // actually deleted rather than an earlier estimate.
                serviceEventsRemoved = deleteEventsCmd.ExecuteNonQuery();
            }

            int membersRemoved;
            using (var deleteMembersCmd = new SqliteCommand($"DELETE FROM household_members WHERE household_id IN ({placeholders});", connection, tx))
            {
                for (var i = 0; i < purgeHouseholdIds.Count; i++)
                    deleteMembersCmd.Parameters.AddWithValue("@h" + i, purgeHouseholdIds[i]);
                membersRemoved = deleteMembersCmd.ExecuteNonQuery();
            }

            int householdsPurged;
            using (var deleteHouseholdsCmd = new SqliteCommand($"DELETE FROM households WHERE id IN ({placeholders});", connection, tx))
            {
                for (var i = 0; i < purgeHouseholdIds.Count; i++)
                    deleteHouseholdsCmd.Parameters.AddWithValue("@h" + i, purgeHouseholdIds[i]);
                householdsPurged = deleteHouseholdsCmd.ExecuteNonQuery();
            }

            // The codes are sorted only after a successful commit; the catch block below never
            // sees a committed transaction.
            tx.Commit();

            purgedHouseholdCodes.Sort(StringComparer.Ordinal);
            return new PurgeReport
            {
                RunDateTime = DateTime.Now,
                YearsToKeep = yearsToKeep,
                RetainedPeriods = retainedPeriods,
                HouseholdsPurged = householdsPurged,
                ServiceEventsRemoved = serviceEventsRemoved,
                MembersRemoved = membersRemoved,
                PurgedHouseholdIds = purgedHouseholdCodes
            }.ToReadOnly();
        }
        catch
        {
            // Rolls back everything deleted so far, then rethrows the original exception.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Any state other than Open, not only Closed, leads to OpenWithForeignKeys.
    /// </summary>
    private static void EnsureOpen(SqliteConnection connection)
    {
        if (connection.State != System.Data.ConnectionState.Open)
            DatabaseManager.OpenWithForeignKeys(connection);
    }

    private static (DateOnly WindowStart, DateOnly WindowEnd, IReadOnlyList<string> RetainedPeriods) ComputeRetentionWindow(
        SqliteConnection connection, int yearsToKeep, int resetMonthConfig, int resetDayConfig)
    {
        // Uses the local machine date with no time part, so the window moves with the local
        // calendar day.
        var today = DateTime.Today;

        // Prefer UI-selected start date, fallback to saved config.
        var resetMonth = Math.Clamp(
            resetMonthConfig is >= 1 and <= 12 ? resetMonthConfig : ReadConfigInt(connection, ConfigKeyResetMonth, 1),
            1,
            12);
        // A day of zero or less falls back to the config value. That value is not range-checked
        // here; it is clamped in the next steps.
        var resetDay = resetDayConfig > 0
            ? resetDayConfig
            : ReadConfigInt(connection, ConfigKeyResetDay, 1);

        // The day is clamped to the length of the reset month in the current year; for example,
        // day 31 with month 2 becomes 28, or 29 in a leap year.
        var maxDayInResetMonth = DateTime.DaysInMonth(today.Year, resetMonth);
        var clampedDay = Math.Clamp(resetDay, 1, maxDayInResetMonth);

        var currentPeriodStart = new DateOnly(today.Year, resetMonth, clampedDay);
        // If this year's start date is still ahead of today, the current period began last year.
        // The day is then re-clamped against that year's month length.
        if (currentPeriodStart.ToDateTime(TimeOnly.MinValue) > today)
        {
            var priorMaxDay = DateTime.DaysInMonth(today.Year - 1, resetMonth);
            var priorDay = Math.Clamp(resetDay, 1, priorMaxDay);
            currentPeriodStart = new DateOnly(today.Year - 1, resetMonth, priorDay);
        }

        var periodStarts = new List<DateOnly> { currentPeriodStart };
        // Adds one earlier start per extra kept year; yearsToKeep 3 gives the current start plus
        // the two starts one and two years before it.
        for (var offset = 1; offset < yearsToKeep; offset++)
            periodStarts.Add(currentPeriodStart.AddYears(-offset));

        // The starts are added newest first, so sorting ascending makes First the oldest start and
        // Last the current one.
        periodStarts.Sort();

        var windowStart = periodStarts.First();
        // The window ends the day before the current start's next anniversary. For example, with
        // starts on 1 July of three consecutive years, it runs from the oldest 1 July to the 30
        // June after the newest, which lies past today.
        var windowEnd = (periodStarts.Last().AddYears(1)).AddDays(-1);

        var retainedPeriods = periodStarts
            .Select(start =>
            {
                var end = start.AddYears(1).AddDays(-1);
                // Builds one inclusive label per retained period, oldest first.
                return $"{start:yyyy-MM-dd} – {end:yyyy-MM-dd}";
            })
            .ToList();

        return (windowStart, windowEnd, retainedPeriods);
    }

    /// <summary>
    /// Returns defaultValue when the key has no row or its value does not parse as an integer.
    /// </summary>
    private static int ReadConfigInt(SqliteConnection connection, string key, int defaultValue)
    {
        using var cmd = new SqliteCommand(@"
        SELECT value FROM config WHERE key = @key", connection);
        cmd.Parameters.AddWithValue("@key", key);
        var obj = cmd.ExecuteScalar();
        // A DBNull value turns into empty text, which fails TryParse, so it also yields the
        // default.
        if (obj is object && int.TryParse(obj.ToString(), out var value))
            return value;

        return defaultValue;
    }

    /// <summary>
    /// Read-only counts and labels returned by GetPurgePreview. HouseholdIds holds household codes,
    /// sorted ordinally.
    /// </summary>
    public sealed class PurgePreviewResult
    {
        public int HouseholdCount { get; init; }
        public int ServiceEventCount { get; init; }
        public int MemberCount { get; init; }
        public IReadOnlyList<string> HouseholdIds { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> RetainedPeriods { get; init; } = Array.Empty<string>();
    }
}
