/*
 * Runs startup database maintenance and, as a separate step, a catch-up cloud backup before
 * sign-in. BootstrapDatabase initializes the database, fills in missing config defaults and syncs
 * household active status. Outside demo mode it may also run an automatic purge. It then seeds the
 * current year's pantry days and reconciles backup dirty tracking.
 * RunPreAuthCloudBackupCatchUpAsync backs up only when the data is marked dirty and an automatic
 * backup is allowed. Both methods use the same passphrase service and optional store.
 */
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Services;

namespace PantryDeskCore.Application;

public sealed class StartupDatabaseBootstrap
{
    private readonly BackupPassphraseService _passphraseService;
    private readonly IBackupPassphraseStore? _passphraseStore;

    public StartupDatabaseBootstrap(
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore? passphraseStore)
    {
        _passphraseService = passphraseService ?? throw new ArgumentNullException(nameof(passphraseService));
        _passphraseStore = passphraseStore;
    }

    public void BootstrapDatabase(B2BackupConfig b2Config)
    {
        // This block closes the bootstrap connection before the calendar step opens its own
        // connection.
        using (var bootstrapConnection = DatabaseManager.InitializeDatabase())
        {
            ConfigRepository.EnsurePurgeDefaults(bootstrapConnection);
            ConfigRepository.EnsurePantryAddressDefaults(bootstrapConnection);
            ActiveStatusSyncService.SyncAllHouseholds(bootstrapConnection);

            if (!AppConfig.IsDemoMode)
            {
                ActiveStatusSyncService.RunAutomaticPurgeIfNeeded(
                    bootstrapConnection,
                    new B2BackupService(),
                    b2Config,
                    _passphraseService,
                    _passphraseStore);
            }
        }

        // Any failure while seeding the calendar is swallowed, so startup continues without the
        // pantry days.
        try
        {
            using var calendarConnection = DatabaseManager.GetConnection();
            PantryDayCalendarService.EnsurePantryDaysForYear(calendarConnection, DateTime.Now.Year);
        }
        catch
        {
        }

        // Reconciliation runs last, after the purge and calendar writes, and is told whether dirty
        // tracking was initialized during this run.
        CloudBackupDirtyTracker.ReconcileAfterStartupMaintenance(DatabaseMigrator.DirtyTrackingInitializedThisRun);
    }

    public async Task RunPreAuthCloudBackupCatchUpAsync(B2BackupConfig b2Config, bool coldRestoreSucceededThisSession)
    {
        if (AppConfig.IsDemoMode)
        {
            return;
        }

        if (!CloudBackupDirtyTracker.IsDirty())
        {
            return;
        }

        // After a cold restore in this session, backup waits until the passphrase has been
        // validated by decryption.
        if (coldRestoreSucceededThisSession && !_passphraseService.IsDecryptValidatedForBackup)
        {
            return;
        }

        if (!CloudBackupCoordinator.CanAttemptAutomaticBackup(_passphraseService, _passphraseStore, b2Config))
        {
            return;
        }

        var orchestrator = new CloudBackupOrchestrator(_passphraseService, _passphraseStore, b2Config);
        // Retention migration finishes before the backup attempt starts.
        await orchestrator.EnsurePeriodRetentionMigratedAsync().ConfigureAwait(false);

        await CloudBackupCoordinator.TryRunAutomaticBackupAsync(
            _passphraseService,
            _passphraseStore,
            b2Config,
            CloudBackupTrigger.StartupPreAuth).ConfigureAwait(false);
    }
}
