/*
 * The outcomes a cloud backup run can report to its caller.
 */
namespace PantryDeskCore.Backup;

public enum CloudBackupRunResult
{
    Success,
    AlreadyUpToDate,
    Failed,
    Skipped,
    Canceled,
    Terminal396Deferred
}
