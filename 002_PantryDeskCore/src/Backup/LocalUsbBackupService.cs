using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PantryDeskCore.Data;
using PantryDeskCore.Infrastructure;
using PantryDeskCore.Security;

namespace PantryDeskCore.Backup
{
    /// <summary>
    /// Encrypts database snapshots to a user-selected USB or local folder, independent of cloud backup.
    /// </summary>
    public sealed class LocalUsbBackupService
    {
        private const string ConfigKeyLastManualBackupDate = "last_manual_backup_date";
        private readonly B2BackupService _snapshotEncrypt;

        public LocalUsbBackupService() : this(new B2BackupService())
        {
        }

        /// <param name="snapshotEncrypt">Service that takes the database snapshot and encrypts it to a blob.</param>
        /// <exception cref="ArgumentNullException"><paramref name="snapshotEncrypt"/> is <c>null</c>.</exception>
        public LocalUsbBackupService(B2BackupService snapshotEncrypt)
        {
            _snapshotEncrypt = snapshotEncrypt ?? throw new ArgumentNullException(nameof(snapshotEncrypt));
        }

        /// <summary>
        /// Builds the standard PantryDesk local backup filename using the compact timestamp format
        /// <c>yyyyMMddTHHmmss</c> with no separators, e.g. <c>pantrydesk-20260614T093045.enc</c>.
        /// </summary>
        /// <param name="timestamp">
        /// The timestamp to embed in the filename. Defaults to <see cref="DateTimeOffset.Now"/> when null,
        /// which is appropriate for manual backup saves. Pass an explicit value when you need the filename
        /// to match a timestamp already recorded elsewhere (for example when pruning old files).
        /// </param>
        /// <returns>The complete filename, including the <c>.enc</c> extension.</returns>
        public static string BuildBackupFileName(DateTimeOffset? timestamp = null)
        {
            var value = timestamp ?? DateTimeOffset.Now;
            return "pantrydesk-" + value.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + ".enc";
        }

        /// <summary>Takes a snapshot, encrypts it, and saves the .enc file to the specified path. Also records the timestamp as the last manual backup.</summary>
        /// <param name="destinationPath">Full path of the .enc file to write (or overwrite).</param>
        /// <param name="passphrase">Backup passphrase used to encrypt the database snapshot.</param>
        /// <returns>Result indicating success or failure with an error message and the timestamp.</returns>
        public async Task<BackupResult> SaveBackupAsync(string destinationPath, string passphrase)
        {
            ArgumentException.ThrowIfNullOrEmpty(destinationPath);
            ArgumentException.ThrowIfNullOrEmpty(passphrase);
            PermissionChecker.RequireAdmin();

            // Captured before the snapshot so the recorded time and the returned result share one
            // instant.
            var timestamp = DateTimeOffset.Now;
            var snapshotPath = SecureSnapshotPathProvider.CreateSnapshotPath("pantrydesk-snapshot");

            try
            {
                await _snapshotEncrypt.TakeSnapshotAsync(snapshotPath).ConfigureAwait(false);
                var blob = await _snapshotEncrypt.EncryptFileAsync(snapshotPath, passphrase).ConfigureAwait(false);
                await File.WriteAllBytesAsync(destinationPath, blob).ConfigureAwait(false);
                RecordManualBackupTime(timestamp);
                // Pruning runs after the new file is written, so it counts toward the kept total.
                PruneDirectory(Path.GetDirectoryName(destinationPath), BackupRetentionSettings.GetLocalRetentionCount());
                return new BackupResult(true, timestamp, null);
            }
            catch (Exception ex)
            {
                // Failures, including a denied admin check inside the try, come back as a result
                // carrying the message instead of an exception.
                return new BackupResult(false, timestamp, ex.Message);
            }
            finally
            {
                try
                {
                    if (File.Exists(snapshotPath))
                        File.Delete(snapshotPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>Returns the last manual backup time recorded, or null if no manual backup has been saved.</summary>
        /// <returns>Local date/time of the most recent manual backup, or null if none has been recorded.</returns>
        public static DateTime? GetLastManualBackupTime()
        {
            using var connection = DatabaseManager.GetConnection();
            var value = ConfigRepository.GetValue(connection, ConfigKeyLastManualBackupDate);
            // Parses the "yyyy-MM-dd HH:mm:ss" text written by RecordManualBackupTime; unparseable
            // text is treated as no backup.
            if (value != null && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                return parsed;

            return null;
        }

        private static void RecordManualBackupTime(DateTimeOffset timestamp)
        {
            using var connection = DatabaseManager.GetConnection();
            ConfigRepository.SetValue(
                connection,
                ConfigKeyLastManualBackupDate,
                timestamp.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Deletes the oldest <c>pantrydesk-*.enc</c> files in <paramref name="directoryPath"/> whose names parse successfully
        /// via <see cref="B2BackupService.TryParseTimestamp"/>, keeping at most <paramref name="retentionCount"/> newest entries
        /// ordered by ordinal filename (same ordering used when <see cref="BuildBackupFileName"/> embeds the parsed instant).
        /// No-op when <paramref name="directoryPath"/> is null, empty, or not an existing directory.
        /// </summary>
        /// <param name="directoryPath">Absolute path of the directory whose backup files should be pruned. When null, empty, or not an existing directory the method returns without doing anything.</param>
        /// <param name="retentionCount">Maximum number of backup files to keep; must be at least 1. The oldest matching files are deleted until the count reaches this limit.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="retentionCount"/> is less than 1.</exception>
        public static void PruneDirectory(string? directoryPath, int retentionCount)
        {
            if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
                return;
            if (retentionCount < 1)
                throw new ArgumentOutOfRangeException(nameof(retentionCount), "Retention count must be at least 1.");

            const string pattern = "pantrydesk-*.enc";
            // Only names that parse as backup timestamps are counted, so other pantrydesk-*.enc
            // files are never deleted.
            var all = Directory.GetFiles(directoryPath, pattern)
                .Where(path => B2BackupService.TryParseTimestamp(Path.GetFileName(path), out _))
                .OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal)
                .ToList();

            if (all.Count <= retentionCount)
                return;

            // E.g. 12 files with a retention of 10 deletes the two oldest; a failed delete is
            // skipped and does not retry another file.
            var excess = all.Count - retentionCount;
            for (var i = 0; i < excess; i++)
            {
                try
                {
                    File.Delete(all[i]);
                }
                catch
                {
                }
            }
        }
    }
}
