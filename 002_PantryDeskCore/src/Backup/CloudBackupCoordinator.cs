using System;
using System.Threading.Tasks;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;

namespace PantryDeskCore.Backup;

/// <summary>
/// Coordinates automatic encrypted B2 backups from UI shells (desktop and web).
/// Uses the session passphrase plus platform store; no-ops when prerequisites are missing.
/// </summary>
public static class CloudBackupCoordinator
{
    /// <summary>
    /// True when signed-in automatic cloud backup should run on each app load.
    /// Returns false in demo mode or when disabled in the per-machine settings.
    /// </summary>
    public static bool IsRoutineAutomaticCloudBackupEnabled()
    {
        if (AppConfig.IsDemoMode)
        {
            return false;
        }

        return MachineLocalState.Load().AutomaticCloudBackupEnabled;
    }

    /// <summary>True when session and platform state allow an automatic backup attempt.</summary>
    public static bool CanAttemptAutomaticBackup(
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore store,
        B2BackupConfig b2Config)
    {
        ArgumentNullException.ThrowIfNull(passphraseService);

        if (AppConfig.IsDemoMode)
        {
            return false;
        }

        if (b2Config == null)
        {
            return false;
        }

        // No automatic backup on first run, so an empty starting database never uploads over
        // existing cloud backups.
        if (AppFirstRunDetector.IsFirstRun(DatabaseManager.GetDatabasePath()))
        {
            return false;
        }

        // Unlocking from the store may run PBKDF2 here, which can take noticeable time.
        TryUnlockFromStore(passphraseService, store);
        // Both checks are needed: a key can exist only while a passphrase is also held.
        return passphraseService.IsUnlocked && !string.IsNullOrEmpty(passphraseService.GetPassphrase());
    }

    /// <summary>
    /// Runs one encrypted backup to B2 (single attempt).
    /// </summary>
    public static async Task<CloudBackupRunOutcome> TryRunAutomaticBackupAsync(
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore store,
        B2BackupConfig b2Config,
        CloudBackupTrigger trigger = CloudBackupTrigger.Interval)
    {
        ArgumentNullException.ThrowIfNull(passphraseService);

        if (AppConfig.IsDemoMode)
        {
            return CloudBackupRunOutcome.Skipped();
        }

        // Demo mode is checked here too because callers may skip CanAttemptAutomaticBackup.
        var orchestrator = new CloudBackupOrchestrator(passphraseService, store, b2Config);
        return await orchestrator.RunAsync(trigger).ConfigureAwait(false);
    }

    /// <summary>Loads the admin password/passphrase from the store into the session (no-op if unlocked or empty).</summary>
    public static void TryUnlockFromStore(
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore store)
    {
        ArgumentNullException.ThrowIfNull(passphraseService);

        if (AppConfig.IsDemoMode)
        {
            return;
        }

        // An existing session is kept as is; a missing store simply means no saved passphrase.
        if (passphraseService.IsUnlocked || store is null)
        {
            return;
        }

        if (store.TryLoad(out var passphrase) && !string.IsNullOrEmpty(passphrase))
        {
            passphraseService.Unlock(passphrase);
        }
    }

    /// <summary>After successful cloud restore, persist the admin password for automatic backups.</summary>
    public static void PersistAdminPassphrase(
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore store,
        string adminPassword)
    {
        ArgumentNullException.ThrowIfNull(passphraseService);
        ArgumentException.ThrowIfNullOrEmpty(adminPassword);

        if (AppConfig.IsDemoMode)
        {
            return;
        }

        // Unlock clears the decrypt-validated flag, so it must run before
        // MarkDecryptValidatedForBackup.
        passphraseService.Unlock(adminPassword);
        // A null store still unlocks the session but persists nothing.
        store?.Save(adminPassword);
    }

    /// <summary>
    /// Persists the admin backup passphrase after full decrypt validation, and marks the session
    /// as backup-ready on success. Call only after the selected encrypted blob was decrypted
    /// successfully with <paramref name="passphrase"/>.
    /// </summary>
    public static void PersistValidatedRestorePassphrase(
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore store,
        string passphrase)
    {
        PersistAdminPassphrase(passphraseService, store, passphrase);
        // Order matters: marking before PersistAdminPassphrase would be undone by the Clear inside
        // Unlock.
        passphraseService.MarkDecryptValidatedForBackup();
    }
}
