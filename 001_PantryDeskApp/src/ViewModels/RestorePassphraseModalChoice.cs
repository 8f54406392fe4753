namespace PantryDeskApp.ViewModels;

/// <summary>
/// Answer to the restore passphrase prompt; Unlock carries the typed passphrase.
/// </summary>
public enum RestorePassphraseModalChoice
{
    Unlock,
    Cancel
}
