/*
 * Brings a SQLite database to the current schema inside one transaction. MigrateToLatest opens the
 * connection, turns on foreign keys and reads schema_version from the config table. It then does
 * one of four things: builds every table for a fresh database, rejects versions below the minimum,
 * leaves current-or-newer versions alone, or runs the step migrations in order from 14 up to 18.
 * Every helper runs on the caller's connection and transaction, so any exception rolls back all
 * the work, and the new version is written only after every step has run. The connection is closed
 * in a finally block, and DirtyTrackingInitializedThisRun reports whether the last-modified
 * triggers were built during the latest call.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Diagnostics;

namespace PantryDeskCore.Data;

public static class DatabaseMigrator
{
    /// <summary>
    /// The version written after a fresh create or a finished upgrade chain. Raising it needs a new
    /// step in MigrateToLatest that ends at the new value.
    /// </summary>
    public const int CurrentSchemaVersion = 18;
    /// <summary>
    /// Stored versions from this value up to CurrentSchemaVersion minus one can be upgraded. A
    /// nonzero version below it makes MigrateToLatest report and throw.
    /// </summary>
    public const int MinimumSupportedSchemaVersion = 14;

    /// <summary>
    /// Static and shared by every caller. It is set true when CreateTables or MigrateV16ToV17 ran
    /// in the current call, because both of them create app_metadata and the last-modified
    /// triggers.
    /// </summary>
    public static bool DirtyTrackingInitializedThisRun { get; private set; }

    public static void MigrateToLatest(SqliteConnection connection)
    {
        // Reset first so the flag describes only this call and not an earlier one.
        DirtyTrackingInitializedThisRun = false;
        // The method opens the connection itself and closes it in the finally block, so the
        // connection is left closed on both success and failure.
        connection.Open();
        try
        {
            using var fkCommand = new SqliteCommand("PRAGMA foreign_keys=ON", connection);
            fkCommand.ExecuteNonQuery();

            using var transaction = connection.BeginTransaction();
            try
            {
                // A missing config table means a brand-new database, and currentVersion stays 0.
                bool hasConfig = TableExists(connection, transaction, "config");
                int currentVersion = 0;
                if (hasConfig)
                {
                    using var configCommand = new SqliteCommand(@"
        SELECT value FROM config WHERE key = @key", connection, transaction);
                    configCommand.Parameters.AddWithValue("@key", "schema_version");
                    var result = configCommand.ExecuteScalar();
                    // A missing row or a non-integer value also leaves 0, which sends the database
                    // down the create path. Tables that already exist survive that path because
                    // every CREATE uses IF NOT EXISTS.
                    if (result != null && int.TryParse(result.ToString(), out int v))
                    {
                        currentVersion = v;
                    }
                }

                if (currentVersion == 0)
                {
                    // The fresh path jumps straight to CurrentSchemaVersion and skips the step
                    // migrations, so CreateTables has to produce the full latest schema by itself.
                    CreateTables(connection, transaction);
                    DirtyTrackingInitializedThisRun = true;
                    // Schedule seeding joins the same transaction, so a failure in it also rolls
                    // back the new tables.
                    PantryScheduleDefaults.SeedIfEmpty(connection, transaction);
                    SetSchemaVersion(connection, transaction, CurrentSchemaVersion);
                    // The two next-code counters start at 1 only on the create path. Upgrades
                    // leave any existing counters untouched.
                    SetConfigValue(connection, transaction, "HouseholdCodeNext", "1");
                    SetConfigValue(connection, transaction, "MemberCodeNext", "1");
                }
                else if (currentVersion < MinimumSupportedSchemaVersion)
                {
                    // For example, a stored version 13 ends up here. The error is reported with
                    // the version number, and the throw reaches the catch block, which rolls back
                    // before rethrowing.
                    var ex = new InvalidOperationException(
                        $"Database schema version {currentVersion} is no longer supported. " +
                        $"Restore a backup from schema version {MinimumSupportedSchemaVersion} or start fresh.");
                    CrashReporter.Report(ex, "core.schema_migration", new Dictionary<string, string>
                    {
                        ["schema_version"] = currentVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                    throw ex;
                }
                else if (currentVersion >= CurrentSchemaVersion)
                {
                    // It's already latest
                }
                else if (currentVersion < CurrentSchemaVersion)
                {
                    // The ifs are not else-if on purpose, so each step falls through to the next.
                    // A database at 15 skips this block, then runs 15→16, 16→17 and 17→18 in
                    // sequence.
                    if (currentVersion == 14)
                    {
                        MigrateV14ToV15(connection, transaction);
                        currentVersion = 15;
                    }
                    if (currentVersion == 15)
                    {
                        MigrateV15ToV16(connection, transaction);
                        currentVersion = 16;
                    }
                    if (currentVersion == 16)
                    {
                        MigrateV16ToV17(connection, transaction);
                        DirtyTrackingInitializedThisRun = true;
                        currentVersion = 17;
                    }
                    // The last step does not update currentVersion, because SetSchemaVersion below
                    // writes the final value.
                    if (currentVersion == 17)
                    {
                        MigrateV17ToV18(connection, transaction);
                    }
                    else if (currentVersion != CurrentSchemaVersion)
                    {
                        var ex = new InvalidOperationException(
                            $"Database schema version {currentVersion} is not supported by this app version.");
                        CrashReporter.Report(ex, "core.schema_migration", new Dictionary<string, string>
                        {
                            ["schema_version"] = currentVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        });
                        throw ex;
                    }

                    // Reached only when no step threw, so the stored version never claims a
                    // migration that did not finish.
                    SetSchemaVersion(connection, transaction, CurrentSchemaVersion);
                }

                // Until this commit, nothing from the create path or the steps is visible on disk.
                transaction.Commit();
            }
            catch
            {
                // Undoes every table, row and trigger change made in this call, then rethrows the
                // original exception to the caller.
                transaction.Rollback();
                throw;
            }
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Moves four report_* config entries to shorter key names, one key at a time, through
    /// MigrateConfigKey.
    /// </summary>
    private static void MigrateV14ToV15(SqliteConnection connection, SqliteTransaction transaction)
    {
        MigrateConfigKey(connection, transaction, "report_food_bank_name", "food_bank_name");
        MigrateConfigKey(connection, transaction, "report_county", "county");
        MigrateConfigKey(connection, transaction, "report_prepared_by", "manager");
        MigrateConfigKey(connection, transaction, "report_phone", "phone");
    }

    private static void MigrateConfigKey(
        SqliteConnection connection, SqliteTransaction transaction, string oldKey, string newKey)
    {
        // When the new key already holds a value, that value wins and the old key is simply
        // dropped. For example, with food_bank_name set to A and report_food_bank_name set to B, A
        // is kept and B is deleted.
        if (GetConfigValue(connection, transaction, newKey) != null)
        {
            DeleteConfigKey(connection, transaction, oldKey);
            return;
        }

        string? oldValue = GetConfigValue(connection, transaction, oldKey);
        // When neither key exists, nothing is written and no empty entry is created.
        if (oldValue == null)
        {
            return;
        }

        SetConfigValue(connection, transaction, newKey, oldValue);
        DeleteConfigKey(connection, transaction, oldKey);
    }

    /// <summary>
    /// Returns null when no row matches, because ExecuteScalar yields null for an empty result.
    /// </summary>
    private static string? GetConfigValue(SqliteConnection connection, SqliteTransaction transaction, string key)
    {
        using var cmd = new SqliteCommand(@"
        SELECT value FROM config WHERE key = @key", connection, transaction);
        cmd.Parameters.AddWithValue("@key", key);
        return cmd.ExecuteScalar()?.ToString();
    }

    private static void DeleteConfigKey(SqliteConnection connection, SqliteTransaction transaction, string key)
    {
        using var cmd = new SqliteCommand(@"DELETE FROM config WHERE key = @key", connection, transaction);
        cmd.Parameters.AddWithValue("@key", key);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Checks sqlite_master by exact name. ExecuteScalar returns null when there is no matching
    /// row, which gives false.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, SqliteTransaction transaction, string tableName)
    {
        using var command = new SqliteCommand(
            "SELECT name FROM sqlite_master WHERE type='table' AND name=@name",
            connection,
            transaction);
        command.Parameters.AddWithValue("@name", tableName);
        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this against a partly built database adds
    /// only the missing tables and indexes.
    /// </summary>
    private static void CreateTables(SqliteConnection connection, SqliteTransaction transaction)
    {
        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS config (
            key TEXT PRIMARY KEY,
            value TEXT NOT NULL
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS households (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            household_code TEXT NOT NULL UNIQUE,
            primary_name TEXT NOT NULL,
            address1 TEXT,
            unit TEXT,
            city TEXT,
            state TEXT,
            zip TEXT,
            phone TEXT,
            email TEXT,
            children_count INTEGER NOT NULL DEFAULT 0,
            adults_count INTEGER NOT NULL DEFAULT 0,
            seniors_count INTEGER NOT NULL DEFAULT 0,
            is_active INTEGER NOT NULL DEFAULT 1,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS household_members (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            household_id INTEGER NOT NULL REFERENCES households(id),
            member_code TEXT NOT NULL UNIQUE,
            first_name TEXT NOT NULL,
            last_name TEXT NOT NULL,
            birthday TEXT NOT NULL,
            is_primary INTEGER NOT NULL DEFAULT 0,
            veteran_status TEXT,
            disabled_status TEXT
        )");

        // One command carries two statements separated by a semicolon. Microsoft.Data.Sqlite runs
        // both of them in order.
        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS member_races (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            member_id INTEGER NOT NULL REFERENCES household_members(id) ON DELETE CASCADE,
            race TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS idx_member_races_member_id ON member_races(member_id)");

        ExecuteCommand(connection, transaction, @"
        CREATE INDEX IF NOT EXISTS idx_household_members_household_id ON household_members(household_id)");

        ExecuteCommand(connection, transaction, @"
        CREATE INDEX IF NOT EXISTS idx_household_members_name ON household_members(first_name, last_name)");

        // On fresh databases event_time is NOT NULL with no default, so inserts into this table
        // must always supply it.
        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS service_events (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            household_id INTEGER NOT NULL REFERENCES households(id),
            event_type TEXT NOT NULL,
            event_status TEXT NOT NULL,
            event_date TEXT NOT NULL,
            event_time TEXT NOT NULL,
            override_reason TEXT,
            notes TEXT,
            visit_type TEXT,
            scheduled_for_member_id INTEGER REFERENCES household_members(id),
            created_at TEXT NOT NULL
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS pantry_days (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            pantry_date TEXT NOT NULL UNIQUE,
            is_active INTEGER NOT NULL DEFAULT 1,
            notes TEXT,
            created_at TEXT NOT NULL
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS pantry_schedules (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL,
            day_of_week INTEGER NOT NULL,
            active_months TEXT NOT NULL,
            occurrences TEXT NOT NULL,
            time_slot TEXT NOT NULL,
            created_at TEXT NOT NULL
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS auth_roles (
            role_name TEXT PRIMARY KEY,
            password_hash TEXT NOT NULL,
            salt TEXT NOT NULL,
            updated_at TEXT NOT NULL
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS deck_stats_monthly (
            year INTEGER NOT NULL,
            month INTEGER NOT NULL,
            household_total_avg REAL NOT NULL,
            infant_avg REAL NOT NULL,
            child_avg REAL NOT NULL,
            adult_avg REAL NOT NULL,
            senior_avg REAL NOT NULL,
            page_count INTEGER,
            updated_at TEXT NOT NULL,
            PRIMARY KEY (year, month)
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS household_notes (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            household_id INTEGER NOT NULL
                REFERENCES households(id) ON DELETE CASCADE,
            content TEXT NOT NULL,
            show_on_checkin INTEGER NOT NULL DEFAULT 0,
            expiration_date TEXT,
            created_at TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS idx_household_notes_household_id
            ON household_notes(household_id)");

        // The ID-card tables are duplicated word for word in MigrateV15ToV16. Both copies must
        // stay the same so that fresh and upgraded databases match.
        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS id_card_print_batches (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            printed_at TEXT NOT NULL,
            start_code_num INTEGER NOT NULL,
            end_code_num INTEGER NOT NULL,
            cards_per_code INTEGER NOT NULL,
            advances_cursor INTEGER NOT NULL DEFAULT 0
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS id_card_print_lines (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            batch_id INTEGER REFERENCES id_card_print_batches(id) ON DELETE CASCADE,
            household_code TEXT NOT NULL,
            printed_at TEXT NOT NULL,
            card_count INTEGER NOT NULL,
            print_kind TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS idx_id_card_print_lines_household_code
            ON id_card_print_lines(household_code);
        CREATE INDEX IF NOT EXISTS idx_id_card_print_lines_batch_id
            ON id_card_print_lines(batch_id)");

        // Creating the metadata row and the triggers here is why the create path sets
        // DirtyTrackingInitializedThisRun.
        CreateAppMetadataAndTriggers(connection, transaction);
    }

    /// <summary>
    /// Gives upgraded databases the same app_metadata table and triggers that fresh databases get.
    /// </summary>
    private static void MigrateV16ToV17(SqliteConnection connection, SqliteTransaction transaction)
    {
        CreateAppMetadataAndTriggers(connection, transaction);
    }

    private static void MigrateV17ToV18(SqliteConnection connection, SqliteTransaction transaction)
    {
        // These ALTER statements have no IF NOT EXISTS guard, so they must run only once per
        // database. MigrateToLatest ensures this by calling the step only when the stored version
        // is 17.
        ExecuteCommand(connection, transaction,
            "ALTER TABLE households ADD COLUMN unit TEXT NULL");
        // SQLite requires a non-null default when it adds a NOT NULL column, so existing rows
        // first get noon and are then corrected by the backfill.
        ExecuteCommand(connection, transaction,
            "ALTER TABLE service_events ADD COLUMN event_time TEXT NOT NULL DEFAULT '12:00:00'");
        BackfillServiceEventTimes(connection, transaction);
    }

    private static void BackfillServiceEventTimes(SqliteConnection connection, SqliteTransaction transaction)
    {
        // All rows are read into memory first, so the reader is closed before any UPDATE runs on
        // the same connection.
        var rows = new List<(int Id, string EventDate, string CreatedAt)>();
        using (var selectCommand = new SqliteCommand(
            "SELECT id, event_date, created_at FROM service_events",
            connection,
            transaction))
        using (var reader = selectCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                // The GetString calls rely on event_date and created_at being NOT NULL in the
                // schema.
                rows.Add((reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
            }
        }

        using var updateCommand = new SqliteCommand(
            "UPDATE service_events SET event_time = @event_time WHERE id = @id",
            connection,
            transaction);
        // One command is built once and reused for every row, with only the two parameter values
        // changing.
        var idParameter = updateCommand.Parameters.Add("@id", SqliteType.Integer);
        var eventTimeParameter = updateCommand.Parameters.Add("@event_time", SqliteType.Text);

        foreach (var (id, eventDate, createdAt) in rows)
        {
            idParameter.Value = id;
            eventTimeParameter.Value = ComputeBackfillEventTime(eventDate, createdAt);
            updateCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Derives a local time of day from the row's creation time. For example, in a zone five hours
    /// behind UTC, a row created at 18:30 UTC on its event day gets 13:30:00. A row created at
    /// 02:00 UTC the next day is still 21:00 local on the event day and gets 21:00:00.
    /// </summary>
    private static string ComputeBackfillEventTime(string eventDate, string createdAtUtc)
    {
        // AssumeUniversal reads a string with no offset as UTC, and AdjustToUniversal keeps the
        // result in UTC. A string that cannot be parsed falls back to noon.
        if (!DateTime.TryParse(
            createdAtUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var utcParsed))
        {
            return "12:00:00";
        }

        // Uses the time zone of the machine running the migration, so the same data can backfill
        // differently on machines in other zones.
        var local = utcParsed.ToLocalTime();
        // event_date is compared as yyyy-MM-dd text. A row entered on a different local day, or a
        // date stored in another format, gets noon instead.
        if (local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) != eventDate)
        {
            return "12:00:00";
        }

        return local.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The CHECK on id allows only a single row, id 1, to ever exist.
    /// </summary>
    private static void CreateAppMetadataAndTriggers(SqliteConnection connection, SqliteTransaction transaction)
    {
        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS app_metadata (
            id INTEGER PRIMARY KEY CHECK (id = 1),
            last_modified INTEGER NOT NULL DEFAULT 0
        )");

        // INSERT OR IGNORE keeps an existing last_modified value when this runs against a table
        // that already has its row.
        ExecuteCommand(connection, transaction, @"
        INSERT OR IGNORE INTO app_metadata (id, last_modified) VALUES (1, 0)");

        CreateLastModifiedTriggers(connection, transaction);
    }

    /// <summary>
    /// Builds three triggers, for INSERT, UPDATE and DELETE, for each table listed in
    /// Sql.LastModifiedTrackedTables. The SQL for each trigger comes from
    /// Sql.CreateLastModifiedBumpTrigger.
    /// </summary>
    private static void CreateLastModifiedTriggers(SqliteConnection connection, SqliteTransaction transaction)
    {
        foreach (var table in Sql.LastModifiedTrackedTables)
        {
            foreach (var op in new[] { "INSERT", "UPDATE", "DELETE" })
            {
                ExecuteCommand(connection, transaction, Sql.CreateLastModifiedBumpTrigger(table, op));
            }
        }
    }

    /// <summary>
    /// Creates the ID-card print tables and indexes that version 16 added. IF NOT EXISTS leaves
    /// them alone if they already exist.
    /// </summary>
    private static void MigrateV15ToV16(SqliteConnection connection, SqliteTransaction transaction)
    {
        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS id_card_print_batches (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            printed_at TEXT NOT NULL,
            start_code_num INTEGER NOT NULL,
            end_code_num INTEGER NOT NULL,
            cards_per_code INTEGER NOT NULL,
            advances_cursor INTEGER NOT NULL DEFAULT 0
        )");

        ExecuteCommand(connection, transaction, @"
        CREATE TABLE IF NOT EXISTS id_card_print_lines (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            batch_id INTEGER REFERENCES id_card_print_batches(id) ON DELETE CASCADE,
            household_code TEXT NOT NULL,
            printed_at TEXT NOT NULL,
            card_count INTEGER NOT NULL,
            print_kind TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS idx_id_card_print_lines_household_code
            ON id_card_print_lines(household_code);
        CREATE INDEX IF NOT EXISTS idx_id_card_print_lines_batch_id
            ON id_card_print_lines(batch_id)");
    }

    /// <summary>
    /// Upsert on the key: inserts a new row, or replaces the value when the key already exists.
    /// </summary>
    private static void SetConfigValue(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        using var command = new SqliteCommand(@"
        INSERT INTO config (key, value)
        VALUES (@key, @value)
        ON CONFLICT(key) DO UPDATE SET value = @value", connection, transaction);
        command.Parameters.AddWithValue("@key", key);
        command.Parameters.AddWithValue("@value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes no parameters, so it is used only for fixed SQL text written in this class or produced
    /// by Sql.
    /// </summary>
    private static void ExecuteCommand(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = new SqliteCommand(sql, connection, transaction);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same upsert as SetConfigValue, but fixed to the schema_version key that MigrateToLatest
    /// reads at startup.
    /// </summary>
    private static void SetSchemaVersion(SqliteConnection connection, SqliteTransaction transaction, int version)
    {
        using var command = new SqliteCommand(@"
        INSERT INTO config (key, value)
        VALUES (@key, @value)
        ON CONFLICT(key) DO UPDATE SET value = @value", connection, transaction);
        command.Parameters.AddWithValue("@key", "schema_version");
        command.Parameters.AddWithValue("@value", version.ToString());
        command.ExecuteNonQuery();
    }
}
