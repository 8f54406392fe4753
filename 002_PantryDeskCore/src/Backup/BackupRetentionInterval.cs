/*
 * How far apart retained backups are spaced: daily, weekly or monthly.
 */
namespace PantryDeskCore.Backup;

public enum BackupRetentionInterval
{
    Daily,
    Weekly,
    Monthly
}
