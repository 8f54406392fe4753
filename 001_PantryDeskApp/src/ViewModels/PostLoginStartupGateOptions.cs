/*
 * Carries startup findings to the post-login steps: an optional update, an optional newer backup
 * with its B2 settings, and a callback that shuts down for a restore.
 */
using PantryDeskCore.Backup;
using Velopack;

namespace PantryDeskApp.ViewModels;

public sealed class PostLoginStartupGateOptions
{
    public PostLoginStartupGateOptions(
        UpdateInfo? availableUpdate,
        BackupEntry? newerBackupEntry,
        B2BackupConfig? b2Config,
        Action requestRestoreOnlyShutdown)
    {
        AvailableUpdate = availableUpdate;
        NewerBackupEntry = newerBackupEntry;
        B2Config = b2Config;
        RequestRestoreOnlyShutdown = requestRestoreOnlyShutdown;
    }

    public UpdateInfo? AvailableUpdate { get; }

    public BackupEntry? NewerBackupEntry { get; }

    public B2BackupConfig? B2Config { get; }

    public Action RequestRestoreOnlyShutdown { get; }

    public bool HasAvailableUpdate => AvailableUpdate is not null;

    /// <summary>
    /// A newer backup counts only when its B2 settings are present as well.
    /// </summary>
    public bool HasNewerBackup => NewerBackupEntry is not null && B2Config is not null;
}
