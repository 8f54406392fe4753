using PantryDeskCore.Backup;
using PantryDeskCore.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PantryDesk.Tests;

/// <summary>
/// Points the program's data folder at a fresh temporary folder for one test class.
/// </summary>
public abstract class TestDatabase : IDisposable
{
    protected TestDatabase(bool createDatabase = true)
    {
        DataDir = Directory.CreateTempSubdirectory("pantrydesk-test-").FullName;
        Environment.SetEnvironmentVariable(DatabaseManager.DataDirectoryEnvironmentVariable, DataDir);
        if (createDatabase)
        {
            DatabaseManager.InitializeDatabase().Dispose();
        }
    }

    protected string DataDir { get; }

    public virtual void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(DatabaseManager.DataDirectoryEnvironmentVariable, null);
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }

    /// <summary>Passphrase store kept in memory for tests.</summary>
    protected sealed class MemoryPassphraseStore : IBackupPassphraseStore
    {
        public string? Value { get; private set; }
        public bool TryLoad(out string? passphrase) { passphrase = Value; return Value is not null; }
        public void Save(string passphrase) => Value = passphrase;
        public void Clear() => Value = null;
    }
}
