namespace PantryDeskApp.ViewModels;

/// <summary>
/// Button pressed in the cloud backup dialog; the host decides what each one means.
/// </summary>
public enum CloudBackupDialogChoice
{
    Backup,
    Retry,
    Dismiss,
    Close
}
