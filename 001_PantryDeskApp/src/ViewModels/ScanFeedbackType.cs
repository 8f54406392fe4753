namespace PantryDeskApp.ViewModels;

/// <summary>
/// Kind of feedback shown after a deck scan; Idle shows none.
/// </summary>
public enum ScanFeedbackType
{
    Idle,
    Success,
    Warning,
    Error
}
