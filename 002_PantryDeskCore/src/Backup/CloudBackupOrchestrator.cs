using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Diagnostics;
using PantryDeskCore.Infrastructure;

namespace PantryDeskCore.Backup
{
    /// <summary>
    /// Orchestrates snapshot, encrypt, upload, and verify using <see cref="B2BackupService"/>.
    /// Skips if unlocked passphrase session is unavailable; one run at a time via SemaphoreSlim.
    /// </summary>
    public sealed class CloudBackupOrchestrator
    {
        /// <summary>
        /// Static, so every orchestrator instance in the process shares one lock and only one
        /// backup or retention pass runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim BackupLock = new(1, 1);

        private readonly BackupPassphraseService _passphraseService;
        private readonly IBackupPassphraseStore _passphraseStore;
        private readonly B2BackupConfig? _b2Config;
        private readonly B2BackupService _b2 = new();
        private readonly B2RetentionService _retention = new();

        /// <summary>Creates an orchestrator with the specified passphrase service and optional B2 config.</summary>
        /// <param name="passphraseService">Live passphrase session used to unlock the cloud key.</param>
        /// <param name="passphraseStore">Persistent store checked to unlock the session without a prompt.</param>
        /// <param name="b2Config">B2 credentials; pass <c>null</c> to disable cloud backup entirely.</param>
        /// <exception cref="ArgumentNullException"><paramref name="passphraseService"/> is <c>null</c>.</exception>
        public CloudBackupOrchestrator(
            BackupPassphraseService passphraseService,
            IBackupPassphraseStore passphraseStore,
            B2BackupConfig? b2Config)
        {
            _passphraseService = passphraseService ?? throw new ArgumentNullException(nameof(passphraseService));
            // Not null-checked here; CanRun passes it to TryUnlockFromStore on every call.
            _passphraseStore = passphraseStore;
            _b2Config = b2Config;
        }

        /// <summary>True when cloud config exists and the passphrase session is unlocked.</summary>
        public bool CanRun()
        {
            if (_b2Config == null)
                return false;

            // A first-run database has nothing worth uploading yet, so cloud backup stays off
            // until setup completes.
            if (AppFirstRunDetector.IsFirstRun(DatabaseManager.GetDatabasePath()))
                return false;

            // Tries a silent unlock from the persisted store before checking, so a stored
            // passphrase lets automatic runs proceed without a prompt.
            CloudBackupCoordinator.TryUnlockFromStore(_passphraseService, _passphraseStore);
            return _passphraseService.IsUnlocked && !string.IsNullOrEmpty(_passphraseService.GetPassphrase());
        }

        /// <summary>Re-applies retention from the user-selected backup period every startup until the one-time migration runs.</summary>
        public async Task EnsurePeriodRetentionMigratedAsync(CancellationToken cancellationToken = default)
        {
            // Cheap checks first; the migrated flag is read again under the lock because another
            // caller may have finished the migration in between.
            if (_b2Config == null || CloudBackupSettings.IsPeriodRetentionMigrated() || !CanRun())
                return;

            // Zero timeout: if a backup is running, the migration is skipped for this startup and
            // tried again on the next one.
            if (!await BackupLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                return;

            try
            {
                if (CloudBackupSettings.IsPeriodRetentionMigrated())
                    return;

                var interval = CloudBackupSettings.GetRetentionInterval();
                var recentCount = BackupRetentionSettings.GetCloudRetentionCount();
                await _retention.ReconcileRetentionAsync(_b2Config, interval, recentCount).ConfigureAwait(false);
                // Marked only after reconcile returns normally; any failure leaves the flag unset
                // so the next startup retries.
                CloudBackupSettings.MarkPeriodRetentionMigrated();
            }
            catch (Exception)
            {
            }
            finally
            {
                BackupLock.Release();
            }
        }

        /// <summary>Applies period and count retention to cloud rows already in the backup log.</summary>
        public async Task ReconcileRetentionAsync(CancellationToken cancellationToken = default)
        {
            if (_b2Config == null)
                return;

            // Unlike the startup migration, this waits for the lock, so an explicit reconcile
            // queues behind a running backup instead of being dropped.
            await BackupLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var interval = CloudBackupSettings.GetRetentionInterval();
                var recentCount = BackupRetentionSettings.GetCloudRetentionCount();
                await _retention.ReconcileRetentionAsync(_b2Config, interval, recentCount).ConfigureAwait(false);
            }
            finally
            {
                BackupLock.Release();
            }
        }

        /// <summary>
        /// Runs a single backup attempt. Manual triggers wait for the semaphore and skip the dirty check.
        /// Automatic triggers use <see cref="SemaphoreSlim.WaitAsync(int,CancellationToken)"/> with 0 ms timeout
        /// and skip entirely if a run is already active or if the database is clean.
        /// </summary>
        /// <param name="trigger">What caused this run (manual, interval, shutdown, or idle).</param>
        /// <param name="cancellationToken">Cancellation token; cancelling returns <see cref="CloudBackupRunOutcome.Canceled"/>.</param>
        /// <returns>Outcome describing success, skip, cancel, or terminal failure.</returns>
        public async Task<CloudBackupRunOutcome> RunAsync(
            CloudBackupTrigger trigger,
            CancellationToken cancellationToken = default)
        {
            if (AppConfig.IsDemoMode)
                return CloudBackupRunOutcome.Skipped();

            // Idle and AutoBackup still run when routine backup is disabled; only Interval
            // and Shutdown are suppressed.
            if (ShouldSkipAutomatic(trigger) && !IsAlwaysAvailable(trigger))
                return CloudBackupRunOutcome.Skipped();

            if (!CanRun())
                return CloudBackupRunOutcome.Skipped();

            if (!IsVisibleTrigger(trigger))
            {
                // Background triggers give up at once when the lock is held, so they never pile up
                // behind a running backup.
                if (!await BackupLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                    return CloudBackupRunOutcome.Skipped();
            }
            else
            {
                await BackupLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            // Declared outside the try so the finally block can remove a snapshot left by a failed
            // run.
            string? snapshotPath = null;
            try
            {
                // Manual runs always upload; every other trigger returns AlreadyUpToDate when
                // nothing has changed since the last backup.
                if (trigger != CloudBackupTrigger.Manual && !CloudBackupDirtyTracker.IsDirty())
                    return CloudBackupRunOutcome.FromResult(CloudBackupRunResult.AlreadyUpToDate);

                // CanRun has just confirmed a non-empty passphrase, which is why the
                // null-forgiving operator is used.
                var passphrase = _passphraseService.GetPassphrase()!;
                var interval = CloudBackupSettings.GetRetentionInterval();
                var recentCount = BackupRetentionSettings.GetCloudRetentionCount();
                snapshotPath = SecureSnapshotPathProvider.CreateSnapshotPath("pantrydesk-snapshot");
                await _b2.TakeSnapshotAsync(snapshotPath).ConfigureAwait(false);

                // Read from the snapshot, not the live database, so the recorded version matches
                // exactly what was uploaded.
                var capturedVersion = AppMetadataRepository.ReadLastModifiedFromDbFile(snapshotPath);
                // Local time names the file; the UTC ISO timestamp is stored as upload metadata
                // and in retention records.
                var now = DateTimeOffset.Now;
                var utcNow = DateTimeOffset.UtcNow;
                var backupTimestampUtcIso = utcNow.ToString("o");
                var backupMachineId = MachineLocalState.Load().BackupMachineId;
                var fileName = "pantrydesk-" + now.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + ".enc";
                var blob = await _b2.EncryptFileAsync(snapshotPath, passphrase).ConfigureAwait(false);
                await _b2.UploadAsync(blob, fileName, _b2Config!, backupMachineId, backupTimestampUtcIso).ConfigureAwait(false);
                // Retention is only updated after the uploaded size checks out, so a partial
                // upload is never counted as a kept backup.
                await _b2.VerifyUploadAsync(fileName, blob.Length, _b2Config!).ConfigureAwait(false);
                await _retention.OnCloudBackupSuccessAsync(
                    _b2Config!,
                    fileName,
                    capturedVersion,
                    backupMachineId,
                    backupTimestampUtcIso,
                    interval,
                    recentCount).ConfigureAwait(false);

                return CloudBackupRunOutcome.FromResult(CloudBackupRunResult.Success);
            }
            catch (OperationCanceledException)
            {
                return CloudBackupRunOutcome.Canceled();
            }
            catch (B2TransientException)
            {
                return TransientFailure();
            }
            catch (B2TerminalException t)
            {
                CrashReporter.Report(t, "core.cloud_backup", new Dictionary<string, string> { ["trigger"] = trigger.ToString() });
                return TerminalFailure(t.UserMessage);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Exceptions outside the B2 types are classified here, so a network error raised
                // elsewhere is still retried rather than reported.
                if (B2BackupErrorClassifier.IsTransient(ex))
                    return TransientFailure();

                var terminal = B2BackupErrorClassifier.ToTerminal(ex);
                CrashReporter.Report(ex, "core.cloud_backup", new Dictionary<string, string> { ["trigger"] = trigger.ToString() });
                return TerminalFailure(terminal.UserMessage);
            }
            finally
            {
                if (snapshotPath != null)
                    TryDeleteSnapshot(snapshotPath);

                // Released in finally after the early AlreadyUpToDate return too, because that
                // return also sits inside this try.
                BackupLock.Release();
            }
        }

        /// <summary>Runs up to <paramref name="maxAttempts"/> attempts with a fixed delay between them on transient failures only.</summary>
        /// <param name="trigger">What caused this backup run (manual, routine, shutdown, or idle).</param>
        /// <param name="maxAttempts">Maximum number of attempts before giving up (default: 3).</param>
        /// <param name="backoff">Wait between attempts; defaults to 1.5 seconds when null.</param>
        /// <param name="onAttemptStartingAsync">Called before each attempt with the current attempt number and <paramref name="maxAttempts"/>.</param>
        /// <param name="cancellationToken">Cancellation token; cancelling at any point returns <see cref="CloudBackupRunOutcome.Canceled"/>.</param>
        /// <returns>
        /// The outcome of the last attempt, or a failed outcome with
        /// <see cref="CloudBackupRunOutcome.IsTransientFailure"/> set if all attempts were transient failures.
        /// </returns>
        public async Task<CloudBackupRunOutcome> RunWithRetriesAsync(
            CloudBackupTrigger trigger,
            int maxAttempts = 3,
            TimeSpan? backoff = null,
            Func<int, int, Task>? onAttemptStartingAsync = null,
            CancellationToken cancellationToken = default)
        {
            var delay = backoff ?? TimeSpan.FromSeconds(1.5);
            // Starts as a transient failure so a maxAttempts of zero or less returns Failed
            // without running anything.
            var lastOutcome = TransientFailure();

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                if (onAttemptStartingAsync != null)
                    await onAttemptStartingAsync(attempt, maxAttempts).ConfigureAwait(false);

                try
                {
                    lastOutcome = await RunAsync(trigger, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return CloudBackupRunOutcome.Canceled();
                }

                // Skipped and AlreadyUpToDate end the loop; retrying them would just skip again.
                if (lastOutcome.Result is CloudBackupRunResult.Success
                    or CloudBackupRunResult.Canceled
                    or CloudBackupRunResult.AlreadyUpToDate
                    or CloudBackupRunResult.Skipped)
                    return lastOutcome;

                if (lastOutcome.IsTerminalFailure)
                    return lastOutcome;

                // No delay after the last attempt; the final transient outcome comes back right
                // away.
                if (attempt < maxAttempts)
                {
                    try
                    {
                        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return CloudBackupRunOutcome.Canceled();
                    }
                }
            }

            return lastOutcome;
        }

        private static CloudBackupRunOutcome TransientFailure() => new()
        {
            Result = CloudBackupRunResult.Failed,
            IsTransientFailure = true
        };

        private static CloudBackupRunOutcome TerminalFailure(string? userMessage) => new()
        {
            Result = CloudBackupRunResult.Failed,
            UserMessage = userMessage,
            IsTerminalFailure = true
        };

        private static bool ShouldSkipAutomatic(CloudBackupTrigger trigger)
        {
            if (!IsAutomaticGated(trigger))
                return false;

            return !CloudBackupCoordinator.IsRoutineAutomaticCloudBackupEnabled();
        }

        private static bool IsAutomaticGated(CloudBackupTrigger trigger) =>
            trigger is CloudBackupTrigger.Interval or CloudBackupTrigger.Shutdown
                or CloudBackupTrigger.AutoBackup or CloudBackupTrigger.Idle;

        /// <summary>
        /// Idle and automatic dispatcher triggers run even when routine backup is off:
        /// idle and auto backup are explicit opt-in features.
        /// </summary>
        private static bool IsAlwaysAvailable(CloudBackupTrigger trigger) =>
            trigger is CloudBackupTrigger.Idle or CloudBackupTrigger.AutoBackup;

        /// <summary>
        /// Manual, idle, and automatic triggers block on the semaphore rather than skipping, so the user
        /// always sees the result or progress indicator rather than a silent no-op.
        /// </summary>
        private static bool IsVisibleTrigger(CloudBackupTrigger trigger) =>
            trigger is CloudBackupTrigger.Manual or CloudBackupTrigger.Idle or CloudBackupTrigger.AutoBackup;

        private static void TryDeleteSnapshot(string snapshotPath)
        {
            try
            {
                if (File.Exists(snapshotPath))
                {
                    // Pooled SQLite connections can keep the snapshot file open and block
                    // deletion, so pools are cleared first.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    File.Delete(snapshotPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>Outcome of a cloud backup run or retry sequence.</summary>
    public sealed class CloudBackupRunOutcome
    {
        /// <summary>The result classification for this run.</summary>
        public CloudBackupRunResult Result { get; init; }

        /// <summary>A user-visible failure description, set only on terminal failures.</summary>
        public string? UserMessage { get; init; }

        /// <summary>
        /// True when the failure is transient (network error, rate limit, timeout) and a retry may succeed.
        /// Distinguished from <see cref="IsTerminalFailure"/> so the UI and dirty tracker can make appropriate decisions.
        /// </summary>
        public bool IsTransientFailure { get; init; }

        /// <summary>
        /// True when the failure is terminal (bad passphrase, oversized backup, auth failure) and retrying
        /// will not help.
        /// </summary>
        public bool IsTerminalFailure { get; init; }

        /// <summary>True when <see cref="Result"/> is <see cref="CloudBackupRunResult.Success"/> or <see cref="CloudBackupRunResult.AlreadyUpToDate"/>.</summary>
        public bool IsSuccess => Result is CloudBackupRunResult.Success or CloudBackupRunResult.AlreadyUpToDate;

        /// <summary>Creates a skipped outcome (criteria not met or lock unavailable).</summary>
        public static CloudBackupRunOutcome Skipped() => new() { Result = CloudBackupRunResult.Skipped };

        /// <summary>Creates a canceled outcome (the user or shutdown canceled before the backup finished).</summary>
        public static CloudBackupRunOutcome Canceled() => new() { Result = CloudBackupRunResult.Canceled };

        /// <summary>Creates an outcome with the specified <see cref="CloudBackupRunResult"/> and no other flags set.</summary>
        public static CloudBackupRunOutcome FromResult(CloudBackupRunResult result) => new() { Result = result };
    }
}
