/*
 * Reads and writes string settings in a key/value config table, with typed helpers for the schema
 * version and routines that seed default pantry addresses and purge settings. Each public method
 * opens the passed connection through DatabaseManager.OpenWithForeignKeys and closes it in a
 * finally block, so the caller gets it back closed even when a command throws. Writes are upserts
 * on key, so setting an existing key replaces its value instead of adding a row.
 */
using Microsoft.Data.Sqlite;

namespace PantryDeskCore.Data;

public static class ConfigRepository
{
    public static string GetValue(SqliteConnection connection, string key)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            using SqliteCommand command = new(
                "\r\n        SELECT value FROM config WHERE key = @key",
                connection);
            command.Parameters.AddWithValue("@key", key);
            // Returns null when no row has the key; a row whose value is SQL NULL yields DBNull,
            // whose ToString is an empty string.
            return command.ExecuteScalar()?.ToString();
        }
        finally
        {
            connection.Close();
        }
    }

    public static void SetValue(SqliteConnection connection, string key, string value)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            using SqliteCommand command = new(
                "\r\n        INSERT INTO config (key, value)\r\n        VALUES (@key, @value)\r\n        ON CONFLICT(key) DO UPDATE SET value = @value",
                connection);
            command.Parameters.AddWithValue("@key", key);
            command.Parameters.AddWithValue("@value", value);
            command.ExecuteNonQuery();
        }
        finally
        {
            connection.Close();
        }
    }

    public static int GetSchemaVersion(SqliteConnection connection)
    {
        // Missing, empty and non-numeric stored values all read as version 0.
        string value = GetValue(connection, "schema_version");
        if (value != null && int.TryParse(value, out int version))
        {
            return version;
        }

        return 0;
    }

    public static void SetSchemaVersion(SqliteConnection connection, int version)
    {
        SetValue(connection, "schema_version", version.ToString());
    }

    /// <summary>
    /// Ensures the three mailing-address config keys hold sensible defaults.
    /// A key is seeded only if it is missing or has no value; existing values are left untouched.
    /// </summary>
    public static void EnsurePantryAddressDefaults(SqliteConnection connection)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            // All three checks share the one connection opened above, because EnsureDefaultValue
            // never opens or closes it.
            EnsureDefaultValue(connection, "street_address", "120 Oak Avenue, Lakeside, XX 00000");
            EnsureDefaultValue(connection, "mailing_address", "Post Office Box 100, Lakeside, XX 00000");
            EnsureDefaultValue(connection, "id_card_return_address", "120 Oak Avenue, Lakeside, XX 00000");
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Ensures the purge-related config keys hold sensible defaults, following the same
    /// pattern EnsurePantryAddressDefaults uses: seeds a key only if it's missing or
    /// has no value, leaving any existing user-controlled value untouched.
    /// </summary>
    public static void EnsurePurgeDefaults(SqliteConnection connection)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            EnsureDefaultValue(connection, "purge_years_to_keep", "5");
            // An empty string counts as a stored value for the check below, so once this key is
            // seeded, later calls leave it unchanged.
            EnsureDefaultValue(connection, "last_purge_date", string.Empty);
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Expects an already open connection. Only an absent row or a SQL NULL value leads to the
    /// write; any other stored value, including an empty string, is kept as it is.
    /// </summary>
    private static void EnsureDefaultValue(SqliteConnection connection, string key, string defaultValue)
    {
        using (SqliteCommand check = new(
            "\r\n        SELECT value FROM config WHERE key = @key",
            connection))
        {
            check.Parameters.AddWithValue("@key", key);
            object existing = check.ExecuteScalar();
            if (existing != null && existing != DBNull.Value)
            {
                return;
            }
        }

        using (SqliteCommand insert = new(
            "\r\n        INSERT INTO config (key, value)\r\n        VALUES (@key, @value)\r\n        ON CONFLICT(key) DO UPDATE SET value = @value",
            connection))
        {
            insert.Parameters.AddWithValue("@key", key);
            insert.Parameters.AddWithValue("@value", defaultValue);
            insert.ExecuteNonQuery();
        }
    }
}
