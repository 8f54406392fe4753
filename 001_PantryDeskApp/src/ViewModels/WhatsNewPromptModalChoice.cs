namespace PantryDeskApp.ViewModels;

/// <summary>
/// Answer to the What's New prompt shown after an update.
/// </summary>
public enum WhatsNewPromptModalChoice
{
    ShowMe,
    NoThanks
}
