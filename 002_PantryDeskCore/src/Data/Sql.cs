namespace PantryDeskCore.Data;

/// <summary>
/// SQL text shared by the schema migrations.
/// </summary>
public static class Sql
{
    /// <summary>
    /// Every table whose changes count as a change to the pantry's data. Each gets INSERT, UPDATE
    /// and DELETE triggers that bump app_metadata.last_modified.
    /// </summary>
    public static IReadOnlyList<string> LastModifiedTrackedTables { get; } = new[]
    {
        "config",
        "households",
        "household_members",
        "member_races",
        "service_events",
        "pantry_days",
        "pantry_schedules",
        "auth_roles",
        "deck_stats_monthly",
        "household_notes",
        "id_card_print_batches",
        "id_card_print_lines"
    };

    /// <summary>
    /// A trigger that, after <paramref name="operation"/> (INSERT, UPDATE or DELETE) on
    /// <paramref name="table"/>, sets last_modified to the current Unix time in milliseconds. The
    /// value never goes backwards: when the clock is behind the stored value it rises by one
    /// instead, so every change yields a new value.
    /// </summary>
    public static string CreateLastModifiedBumpTrigger(string table, string operation)
    {
        // The settings screens save their values again each time they open. Writing a config
        // value that is already stored changes nothing, so it must not mark the data as changed.
        var when = table == "config" && operation == "UPDATE" ? "WHEN OLD.value IS NOT NEW.value" : string.Empty;
        return $@"
        CREATE TRIGGER IF NOT EXISTS trg_{table}_{operation.ToLowerInvariant()}_last_modified
        AFTER {operation} ON {table}
        {when}
        BEGIN
            UPDATE app_metadata
            SET last_modified = MAX(
                last_modified + 1,
                CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER))
            WHERE id = 1;
        END";
    }
}
