namespace PantryDeskApp.ViewModels;

/// <summary>
/// Step the post-login update gate is in.
/// </summary>
public enum UpdateGatePhase
{
    Checking,
    Downloading,
    Ready
}
