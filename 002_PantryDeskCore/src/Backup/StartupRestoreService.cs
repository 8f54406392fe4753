using Microsoft.Data.Sqlite;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;

namespace PantryDeskCore.Backup;

/// <summary>
/// Applies a restore to the live database: gets the encrypted blob (staged file, cloud download
/// or local file), decrypts it with the backup password, validates the decrypted database,
/// replaces the live file with it and saves the password for automatic backups.
/// </summary>
public static class StartupRestoreService
{
    /// <summary>
    /// Makes one restore attempt with <paramref name="password"/>. A wrong password comes back as
    /// <see cref="FirstRunRestoreAttemptOutcome.WrongPassphrase"/> so the user can try again; the
    /// live database is only replaced after decryption and validation succeed.
    /// </summary>
    public static async Task<FirstRunRestoreAttemptResult> TryFirstRunInlineRestoreOnceAsync(
        PendingRestoreRequest request,
        string password,
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore store,
        B2BackupConfig? config)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(passphraseService);

        if (string.IsNullOrEmpty(password))
            return FirstRunRestoreAttemptResult.WrongPassphrase();

        var restore = new BackupRestoreService();
        byte[] blob;
        string? machineId = request.StagedMachineId;
        string? timestampUtcIso = request.StagedTimestampUtcIso;
        try
        {
            if (!string.IsNullOrEmpty(request.StagedEncryptedBlobPath) && File.Exists(request.StagedEncryptedBlobPath))
            {
                // Downloaded before the restart; no second fetch.
                blob = await restore.ReadEncryptedBlobFromLocalAsync(request.StagedEncryptedBlobPath).ConfigureAwait(false);
            }
            else if (request.Source == PendingRestoreSource.Cloud)
            {
                if (config is null)
                    return FirstRunRestoreAttemptResult.Failed("Cloud backup is not configured on this machine.");
                if (string.IsNullOrEmpty(request.BackupFileName))
                    return FirstRunRestoreAttemptResult.Failed("No cloud backup was selected.");

                var entry = new BackupEntry(request.BackupFileName, request.BackupTimestamp ?? default);
                var downloaded = await restore.DownloadEncryptedBlobAsync(entry, config).ConfigureAwait(false);
                blob = downloaded.Bytes;
                machineId = downloaded.MachineId;
                timestampUtcIso = downloaded.TimestampUtcIso;
            }
            else
            {
                if (string.IsNullOrEmpty(request.LocalFilePath))
                    return FirstRunRestoreAttemptResult.Failed("No local backup file was selected.");

                blob = await restore.ReadEncryptedBlobFromLocalAsync(request.LocalFilePath).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            return FirstRunRestoreAttemptResult.Failed("Could not read the backup: " + ex.Message);
        }

        byte[] plaintext;
        try
        {
            plaintext = BackupRestoreService.DecryptBlob(blob, password);
        }
        catch (Exception ex) when (BackupRestoreService.IsPassphraseDecryptFailure(ex))
        {
            return FirstRunRestoreAttemptResult.WrongPassphrase();
        }
        catch (Exception ex)
        {
            return FirstRunRestoreAttemptResult.Failed(ex.Message);
        }

        var livePath = DatabaseManager.GetDatabasePath();
        var stagingPath = DatabaseRestorePaths.StagingDatabasePath;
        try
        {
            var dir = Path.GetDirectoryName(livePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            await File.WriteAllBytesAsync(stagingPath, plaintext).ConfigureAwait(false);
            BackupRestoreService.ValidateStagingDatabase(stagingPath);
        }
        catch (Exception ex)
        {
            TryDelete(stagingPath);
            return FirstRunRestoreAttemptResult.Failed(ex.Message);
        }

        // Pooled connections would keep the old file open, and old WAL/SHM sidecars would be
        // replayed onto the restored file, so both are cleared before the move.
        SqliteConnection.ClearAllPools();
        TryDelete(livePath + "-wal");
        TryDelete(livePath + "-shm");
        File.Move(stagingPath, livePath, overwrite: true);

        if (request.Source == PendingRestoreSource.Cloud)
        {
            // The restored content matches the cloud copy, so no immediate re-upload is needed,
            // and this backup no longer counts as newer than the local data.
            CloudBackupDirtyTracker.ReconcileAfterCloudRestore(livePath);
            if (!string.IsNullOrEmpty(machineId) && !string.IsNullOrEmpty(timestampUtcIso))
                MachineLocalState.UpdateLastAppliedCloudBackup(machineId, timestampUtcIso);
        }
        else
        {
            CloudBackupDirtyTracker.MarkDirtyAfterLocalRestore();
        }

        CloudBackupCoordinator.PersistValidatedRestorePassphrase(passphraseService, store, password);

        // The restore is applied: the staged blob and any waiting request are spent.
        if (!string.IsNullOrEmpty(request.StagedEncryptedBlobPath))
            DatabaseRestorePaths.TryDeleteEncryptedStagingBlob(request.StagedEncryptedBlobPath);
        if (PendingRestoreRequest.Exists())
            PendingRestoreRequest.Delete();

        return FirstRunRestoreAttemptResult.Success();
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
