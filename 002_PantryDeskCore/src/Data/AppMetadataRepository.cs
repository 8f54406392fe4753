using Microsoft.Data.Sqlite;

namespace PantryDeskCore.Data;

/// <summary>
/// Reads the single app_metadata row. Its last_modified value is the database's logical
/// modification time, bumped by the triggers from <see cref="Sql"/> on every data change, and is
/// what the cloud backup dirty check compares with the last backed-up value.
/// </summary>
public static class AppMetadataRepository
{
    /// <summary>
    /// last_modified of the active database, or 0 when the row is missing.
    /// </summary>
    public static long GetLastModified()
    {
        using var connection = DatabaseManager.GetConnection();
        connection.Open();
        return ReadLastModified(connection);
    }

    /// <summary>
    /// last_modified of the database file at <paramref name="dbPath"/>, such as a backup snapshot
    /// or a restored file, or 0 when the row is missing. The file is opened read-only and outside
    /// the connection pool, so no handle stays on it afterwards.
    /// </summary>
    public static long ReadLastModifiedFromDbFile(string dbPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(dbPath);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return ReadLastModified(connection);
    }

    /// <summary>
    /// Puts back the app_metadata row if it has gone missing, starting it at 0. An existing row
    /// keeps its value.
    /// </summary>
    public static void Reconcile(SqliteConnection connection)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        INSERT OR IGNORE INTO app_metadata (id, last_modified) VALUES (1, 0)", connection);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    private static long ReadLastModified(SqliteConnection connection)
    {
        using var command = new SqliteCommand(@"
        SELECT last_modified FROM app_metadata WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", 1);
        var result = command.ExecuteScalar();
        return result != null && result != DBNull.Value ? Convert.ToInt64(result) : 0;
    }
}
