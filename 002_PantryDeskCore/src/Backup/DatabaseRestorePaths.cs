using PantryDeskCore.Data;

namespace PantryDeskCore.Backup;

/// <summary>
/// Files a restore keeps beside the live database: the staged encrypted blob, the decrypted
/// staging database and the pending restore request. Keeping them in the database folder means
/// the final move onto the live file stays on one volume.
/// </summary>
public static class DatabaseRestorePaths
{
    private const string EncryptedStagingFileName = "restore-staging.enc";
    private const string StagingDatabaseFileName = "restore-staging.db";
    private const string PendingRestoreRequestFileName = "pending-restore.json";

    private static string DataDirectory =>
        Path.GetDirectoryName(DatabaseManager.GetDatabasePath()) ?? string.Empty;

    /// <summary>Where a downloaded cloud backup waits, still encrypted, for the next start.</summary>
    public static string EncryptedStagingPath => Path.Combine(DataDirectory, EncryptedStagingFileName);

    /// <summary>Where a decrypted backup is written and validated before it replaces the live database.</summary>
    public static string StagingDatabasePath => Path.Combine(DataDirectory, StagingDatabaseFileName);

    /// <summary>The JSON file that tells the next start to apply a restore.</summary>
    public static string PendingRestoreRequestPath => Path.Combine(DataDirectory, PendingRestoreRequestFileName);

    /// <summary>
    /// Deletes <paramref name="path"/>, or the encrypted staging blob when no path is given.
    /// Never throws.
    /// </summary>
    public static void TryDeleteEncryptedStagingBlob(string? path = null)
    {
        try
        {
            var target = string.IsNullOrEmpty(path) ? EncryptedStagingPath : path;
            if (File.Exists(target))
                File.Delete(target);
        }
        catch
        {
        }
    }
}
