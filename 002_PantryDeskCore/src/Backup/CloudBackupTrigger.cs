/*
 * Events that can start a backup. Startup bootstrap uses StartupPreAuth.
 */
namespace PantryDeskCore.Backup;

public enum CloudBackupTrigger
{
    Interval,
    LogOut,
    Manual,
    Shutdown,
    StartupPreAuth,
    StartupPostAuth,
    AutoBackup,
    Idle
}
