namespace PantryDeskApp.ViewModels;

/// <summary>
/// Whether the member editor adds a new member or edits an existing one.
/// </summary>
public enum EditorMode
{
    Add,
    Edit
}
