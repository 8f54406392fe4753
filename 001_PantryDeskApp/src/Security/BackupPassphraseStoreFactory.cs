using System.IO;
using PantryDeskCore.Backup;
using PantryDeskCore.Data;

namespace PantryDeskApp.Security;

/// <summary>
/// Creates the passphrase store the app uses: a user-only file beside the pantry database.
/// </summary>
public static class BackupPassphraseStoreFactory
{
    /// <summary>
    /// File name of the stored passphrase, in the database's folder.
    /// </summary>
    public const string FileName = "pantrydesk-backup-passphrase";

    /// <summary>
    /// The folder is taken from the database path at the time of the call, so call this before
    /// demo mode is entered (the app does so when it starts).
    /// </summary>
    public static IBackupPassphraseStore Create()
    {
        var directory = Path.GetDirectoryName(DatabaseManager.GetDatabasePath()) ?? string.Empty;
        return new FileBackupPassphraseStore(Path.Combine(directory, FileName));
    }
}
