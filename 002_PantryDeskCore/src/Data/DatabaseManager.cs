using Microsoft.Data.Sqlite;
using PantryDeskCore.Configuration;

namespace PantryDeskCore.Data;

/// <summary>
/// Locates the SQLite database file and hands out connections to it. Connections come back
/// closed; the repositories open them as they need them.
/// </summary>
public static class DatabaseManager
{
    /// <summary>
    /// Names the folder that holds the database. When it is unset or blank the folder is
    /// PantryDesk under the user's local application-data folder.
    /// </summary>
    public const string DataDirectoryEnvironmentVariable = "PANTRYDESK_DATA_DIR";

    private const string DatabaseFileName = "pantrydesk.db";

    // Demo mode works on its own file beside the real one, so a demo session never touches the
    // pantry's data.
    private const string DemoDatabaseFileName = "pantrydesk-demo.db";

    /// <summary>
    /// Full path of the active database file: the demo file while demo mode is on, otherwise the
    /// pantry's own file. The file need not exist yet.
    /// </summary>
    public static string GetDatabasePath()
    {
        var directory = Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PantryDesk");
        }

        return Path.Combine(directory, AppConfig.IsDemoMode ? DemoDatabaseFileName : DatabaseFileName);
    }

    /// <summary>
    /// Returns a new, still closed connection to the active database. Foreign keys are switched
    /// on each time it is opened.
    /// </summary>
    public static SqliteConnection GetConnection()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = GetDatabasePath(),
            ForeignKeys = true
        };
        return new SqliteConnection(builder.ToString());
    }

    /// <summary>
    /// Opens the connection unless it is already open, then turns foreign key enforcement on.
    /// </summary>
    public static void OpenWithForeignKeys(SqliteConnection connection)
    {
        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
        }

        using var command = new SqliteCommand("PRAGMA foreign_keys=ON", connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates the data folder when missing, brings the schema up to date and returns a closed
    /// connection to the migrated database.
    /// </summary>
    public static SqliteConnection InitializeDatabase()
    {
        var directory = Path.GetDirectoryName(GetDatabasePath());
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // MigrateToLatest opens and closes the connection itself, so it is handed over closed.
        var connection = GetConnection();
        try
        {
            DatabaseMigrator.MigrateToLatest(connection);
        }
        catch
        {
            connection.Dispose();
            throw;
        }

        return connection;
    }
}
