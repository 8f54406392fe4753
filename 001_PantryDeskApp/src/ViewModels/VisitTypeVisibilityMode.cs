namespace PantryDeskApp.ViewModels;

/// <summary>
/// When the service event dialog shows the Visit Type field.
/// </summary>
public enum VisitTypeVisibilityMode
{
    WhenStatusCompleted,
    Hidden,
    Always
}
