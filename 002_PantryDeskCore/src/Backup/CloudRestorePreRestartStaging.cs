/*
 * Downloads an encrypted cloud backup to a fixed staging path ahead of restart and returns a
 * pending restore request pointing at it. The blob goes to a unique temp file and is moved into
 * place only after the download finishes; on any failure both files are removed and the exception
 * rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PantryDeskCore.Backup
{
    /// <summary>
    /// Downloads a cloud backup blob before shutdown so pending restore finalize avoids a second online fetch.
    /// </summary>
    public static class CloudRestorePreRestartStaging
    {
        /// <summary>Downloads encrypted backup to the staging path and returns a pending restore request.</summary>
        public static async Task<PendingRestoreRequest> PrepareCloudColdRestoreAsync(
            BackupEntry entry,
            B2BackupConfig config,
            Action<int>? progress = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentNullException.ThrowIfNull(config);

            // Removes a blob left from an earlier staging so it does not linger if this download
            // fails.
            DatabaseRestorePaths.TryDeleteEncryptedStagingBlob();
            var dir = Path.GetDirectoryName(DatabaseRestorePaths.EncryptedStagingPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // A random GUID suffix keeps this temp file apart from the staging path and from
            // leftover temp files.
            var tempPath = DatabaseRestorePaths.EncryptedStagingPath + ".tmp-" + Guid.NewGuid().ToString("N");
            var restore = new BackupRestoreService();

            try
            {
                var metadata = await restore.DownloadEncryptedBlobToFileAsync(entry, config, tempPath, progress, cancellationToken)
                    .ConfigureAwait(false);

                // Moving only after a full download means the staging path never holds a partial
                // blob.
                File.Move(tempPath, DatabaseRestorePaths.EncryptedStagingPath, overwrite: true);

                var request = PendingRestoreRequestFactory.FromCloudBackup(entry);
                request.StagedEncryptedBlobPath = DatabaseRestorePaths.EncryptedStagingPath;
                request.StagedMachineId = metadata.MachineId;
                request.StagedTimestampUtcIso = metadata.TimestampUtcIso;
                return request;
            }
            catch
            {
                DatabaseRestorePaths.TryDeleteEncryptedStagingBlob(tempPath);
                // The original exception, including cancellation, still reaches the caller after
                // cleanup.
                DatabaseRestorePaths.TryDeleteEncryptedStagingBlob();
                throw;
            }
        }
    }
}
