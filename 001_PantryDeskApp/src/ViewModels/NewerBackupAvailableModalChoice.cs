namespace PantryDeskApp.ViewModels;

/// <summary>
/// Answer to the "newer backup available" prompt.
/// </summary>
public enum NewerBackupAvailableModalChoice
{
    RestoreNow,
    NotNow
}
