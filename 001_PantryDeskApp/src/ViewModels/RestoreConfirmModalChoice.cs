namespace PantryDeskApp.ViewModels;

/// <summary>
/// Answer to the restore confirmation prompt.
/// </summary>
public enum RestoreConfirmModalChoice
{
    Confirm,
    Cancel
}
