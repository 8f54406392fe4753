namespace PantryDeskApp.ViewModels;

/// <summary>
/// How the post-login update gate closed; RestartPending means the app is about to relaunch.
/// </summary>
public enum UpdateGateCloseOutcome
{
    ClosedNormally,
    RestartPending
}
