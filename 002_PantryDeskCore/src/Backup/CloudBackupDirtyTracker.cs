using System;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;

namespace PantryDeskCore.Backup;

/// <summary>
/// Compares database logical modification time with <see cref="MachineLocalState.LastBackedUp"/>:
/// eligible for automatic cloud backup when they differ.
/// </summary>
public static class CloudBackupDirtyTracker
{
    /// <summary>
    /// True when encrypted backup to B2 is warranted: stored modification time differs from last successful sync,
    /// or this PC has never recorded a successful cloud backup (<see cref="MachineLocalState.LastBackedUp"/> = -1).
    /// </summary>
    public static bool IsDirty()
    {
        try
        {
            var stored = AppMetadataRepository.GetLastModified();
            var local = MachineLocalState.Load();

            // -1 marks a machine that has never backed up, so any stored time counts as dirty.
            if (local.LastBackedUp < 0)
            {
                return true;
            }

            return stored != local.LastBackedUp;
        }
        catch
        {
            // If state cannot be read, assume dirty; an extra upload costs less than a missed one.
            return true;
        }
    }

    /// <summary>
    /// Call once per startup after <see cref="AppMetadataRepository.Reconcile"/>. When the dirty-tracking
    /// table was just created, initialize <c>LastBackedUp</c> to the stored modification time so a database
    /// that matches the last backup does not trigger an unnecessary cloud upload on first run.
    /// </summary>
    public static void ReconcileAfterStartupMaintenance(bool dirtyTrackingJustInitialized)
    {
        if (!dirtyTrackingJustInitialized)
        {
            return;
        }

        try
        {
            // Only on first creation of tracking; running every startup would hide real unsynced
            // changes.
            MachineLocalState.UpdateLastBackedUp(AppMetadataRepository.GetLastModified());
        }
        catch
        {
            // Ignore reconcile errors for the same reasons as MachineLocalState-only fallback paths.
        }
    }

    /// <summary>
    /// After a successful in-place replace with a cloud backup, set <c>LastBackedUp</c> from the restored
    /// SQLite file so the next dirty check does not immediately re-upload identical content.
    /// </summary>
    public static void ReconcileAfterCloudRestore(string dbPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(dbPath);
        // Reads from the restored file itself, since the open connection may still point at old
        // content.
        var stored = AppMetadataRepository.ReadLastModifiedFromDbFile(dbPath);
        MachineLocalState.UpdateLastBackedUp(stored);
    }

    /// <summary>
    /// After a local encrypted backup replaces the database, force a fresh cloud upload by marking this
    /// PC dirty again (<c>LastBackedUp</c> set to -1). Use before or after the next app restart.
    /// </summary>
    public static void MarkDirtyAfterLocalRestore() => MachineLocalState.MarkDirty();
}
