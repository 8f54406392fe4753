namespace PantryDeskApp.ViewModels;

/// <summary>
/// What the cloud backup dialog is showing.
/// </summary>
public enum CloudBackupModalPhase
{
    Progress,
    Result,
    ShutdownDirtyPrompt,
    ShutdownFailed
}
