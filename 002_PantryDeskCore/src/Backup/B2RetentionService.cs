/*
 * Enforces retention on the backups in the bucket. Each parsed backup gets a retention period
 * computed from its timestamp and the interval, at most one backup is kept per period, and at most
 * retentionCount periods are kept, dropping the smallest period strings first.
 * OnCloudBackupSuccessAsync deletes the other backups in the current period and prunes old periods
 * only when that period had no earlier backup. It then records the captured version and backup
 * identity in MachineLocalState. ReconcileRetentionAsync applies both rules to the whole bucket.
 * PreviewReconcileAsync only counts. Deletions report failure instead of throwing, and the
 * in-memory list drops a key only after it is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using PantryDeskCore.Configuration;

namespace PantryDeskCore.Backup {
    public sealed class B2RetentionService {
        /// <summary>
        /// Keys whose names do not parse as timestamps are left out, so retention never deletes
        /// them. Listing failures propagate.
        /// </summary>
        public async Task<IReadOnlyList<B2BackupInventoryEntry>> ListInventoryAsync(B2BackupConfig config, BackupRetentionInterval interval) {
            ArgumentNullException.ThrowIfNull(config);

            using var client = B2BackupService.CreateClient(config);
            var keys = await B2BackupService.ListBackupKeysAsync(client, config.BucketName).ConfigureAwait(false);
            var entries = new List<B2BackupInventoryEntry>();
            foreach (string key in keys) {
                if (!B2BackupService.TryParseTimestamp(key, out var timestamp)) continue;
                string period = BackupRetentionPeriodHelper.GetRetentionPeriod(timestamp, interval);
                entries.Add(new B2BackupInventoryEntry(key, timestamp, period));
            }
            return entries;
        }

        public async Task OnCloudBackupSuccessAsync(
            B2BackupConfig config,
            string newKey,
            long capturedVersion,
            string backupMachineId,
            string backupTimestampUtcIso,
            BackupRetentionInterval interval,
            int retentionCount) {
            ArgumentNullException.ThrowIfNull(config);
            ArgumentException.ThrowIfNullOrEmpty(newKey);
            ArgumentException.ThrowIfNullOrEmpty(backupMachineId);
            ArgumentException.ThrowIfNullOrEmpty(backupTimestampUtcIso);

            // Delete prior backups in the same period after a successful new upload.
            var inventory = await ListInventoryAsync(config, interval).ConfigureAwait(false);
            var backups = inventory.ToList();

            // The period comes from the current time, not from newKey's timestamp.
            string period = BackupRetentionPeriodHelper.CurrentRetentionPeriod(interval);
            // Computed before any deletion, so it records whether the current period already held
            // another backup at listing time.
            bool hadPeriodBackup = backups.Any(b => b.RetentionPeriod == period && b.Key != newKey);

            var supersededKeys = backups
                .Where(b => b.RetentionPeriod == period && b.Key != newKey)
                .Select(b => b.Key)
                .ToList();

            foreach (string key in supersededKeys) {
                if (await TryDeleteAsync(config, key).ConfigureAwait(false)) {
                    backups.RemoveAll(b => b.Key == key);
                }
            }

            // New period: prune the oldest periods while over the limit.
            if (!hadPeriodBackup) {
                // Pruning runs only when this upload opened a new period, because otherwise the
                // period count has not grown.
                await PruneOldestPeriodsWhileOverLimitAsync(config, backups, retentionCount).ConfigureAwait(false);
            }

            // Reached even when some deletions failed, since TryDeleteAsync never throws. A
            // listing failure above throws before this point, and state is then not updated.
            MachineLocalState.UpdateLastBackedUp(capturedVersion);
            MachineLocalState.UpdateLastAppliedCloudBackup(backupMachineId, backupTimestampUtcIso);
        }

        public async Task ReconcileRetentionAsync(B2BackupConfig config, BackupRetentionInterval interval, int retentionCount) {
            ArgumentNullException.ThrowIfNull(config);

            var inventory = await ListInventoryAsync(config, interval).ConfigureAwait(false);
            var backups = inventory.ToList();

            // Also enforce same-period: collapse multiple backups in the same period, keeping the newest.
            var periodGroups = backups.GroupBy(b => b.RetentionPeriod).ToList();
            foreach (var group in periodGroups) {
                // Descending ordinal order of keys puts the newest well-formed backup first, and
                // Skip(1) keeps only that one.
                var newestFirst = group.OrderByDescending(b => b.Key, StringComparer.Ordinal).ToList();
                foreach (var entry in newestFirst.Skip(1)) {
                    if (await TryDeleteAsync(config, entry.Key).ConfigureAwait(false)) {
                        backups.RemoveAll(b => b.Key == entry.Key);
                    }
                }
            }

            // Remove oldest periods while over the limit.
            await PruneOldestPeriodsWhileOverLimitAsync(config, backups, retentionCount).ConfigureAwait(false);
        }

        /// <summary>
        /// Counts parsed backups as they are now and clamps the period count to retentionCount.
        /// Fourteen periods with a limit of 10 give 10, and three periods give 3. Nothing is
        /// deleted.
        /// </summary>
        public async Task<(int currentObjectCount, int periodsRemaining)> PreviewReconcileAsync(B2BackupConfig config, BackupRetentionInterval interval, int retentionCount) {
            var inventory = await ListInventoryAsync(config, interval).ConfigureAwait(false);
            int currentObjectCount = inventory.Count;

            int periodCount = inventory.GroupBy(b => b.RetentionPeriod).Count();

            while (periodCount > retentionCount) {
                periodCount--;
            }

            return (currentObjectCount, periodCount);
        }

        /// <summary>
        /// Each pass regroups the remaining backups, treats the ordinally smallest period string as
        /// the oldest and deletes every key in it. With 12 periods and a limit of 10, two passes
        /// run. A limit of zero or below removes every period.
        /// </summary>
        private static async Task PruneOldestPeriodsWhileOverLimitAsync(
            B2BackupConfig config,
            List<B2BackupInventoryEntry> backups,
            int retentionCount) {
            while (true) {
                var periodAnchors = backups
                    .GroupBy(b => b.RetentionPeriod)
                    .Select(g => new {
                        Period = g.Key,
                        OldestKey = g.MinBy(b => b.Key, StringComparer.Ordinal)!.Key
                    })
                    .OrderBy(x => x.Period, StringComparer.Ordinal)
                    .ToList();

                if (periodAnchors.Count <= retentionCount) break;

                int periodCountBefore = periodAnchors.Count;
                string oldestPeriod = periodAnchors[0].Period;
                var keysInOldestPeriod = backups
                    .Where(b => b.RetentionPeriod == oldestPeriod)
                    .Select(b => b.Key)
                    .ToList();

                foreach (string key in keysInOldestPeriod) {
                    if (await TryDeleteAsync(config, key).ConfigureAwait(false)) {
                        backups.RemoveAll(b => b.Key == key);
                    }
                }

                // Recounted from the updated list, so a period with any undeleted key still
                // counts.
                int periodCountAfter = backups
                    .Select(b => b.RetentionPeriod)
                    .Distinct(StringComparer.Ordinal)
                    .Count();

                // If we couldn't reduce periods (e.g. failed deletes), stop to avoid a tight loop.
                if (periodCountAfter >= periodCountBefore) break;
            }
        }

        /// <summary>
        /// Builds a separate client for each key. Any exception, including the demo-mode refusal,
        /// returns false, so callers keep the key in their list.
        /// </summary>
        private static async Task<bool> TryDeleteAsync(B2BackupConfig config, string key) {
            try {
                using var client = B2BackupService.CreateClient(config);
                var request = new DeleteObjectRequest {
                    BucketName = config.BucketName,
                    Key = key
                };
                await client.DeleteObjectAsync(request).ConfigureAwait(false);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }
    }
}
