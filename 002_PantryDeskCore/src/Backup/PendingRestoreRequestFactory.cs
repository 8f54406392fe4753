namespace PantryDeskCore.Backup;

/// <summary>
/// Builds <see cref="PendingRestoreRequest"/> instances for the two restore sources.
/// </summary>
public static class PendingRestoreRequestFactory
{
    /// <summary>Request to restore the given cloud backup.</summary>
    public static PendingRestoreRequest FromCloudBackup(BackupEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        return new PendingRestoreRequest
        {
            Source = PendingRestoreSource.Cloud,
            BackupFileName = entry.FileName,
            BackupTimestamp = entry.Timestamp,
        };
    }

    /// <summary>Request to restore a local encrypted backup file.</summary>
    public static PendingRestoreRequest FromLocalFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        return new PendingRestoreRequest
        {
            Source = PendingRestoreSource.Local,
            LocalFilePath = Path.GetFullPath(path),
        };
    }
}
