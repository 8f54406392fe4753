/*
 * First-run restore result, which keeps a wrong passphrase apart from other failures.
 */
namespace PantryDeskCore.Backup;

public enum FirstRunRestoreAttemptOutcome
{
    Success,
    WrongPassphrase,
    Failed
}
