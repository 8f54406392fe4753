namespace PantryDeskApp.ViewModels;

/// <summary>
/// Colour of a backup status dot in the shell: Unsynced when no backup is known, then Green
/// (recent), Yellow (getting old) and Red (overdue or never).
/// </summary>
public enum BackupIndicatorColor
{
    Unsynced,
    Red,
    Green,
    Yellow
}
