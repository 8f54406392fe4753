/*
 * Result types for each startup step, plus the callback interface through which startup logic
 * drives the UI. The UI covers the setup wizard, login, the restore wizard, the passphrase prompt
 * and the restore-failure prompt.
 */
using PantryDeskCore.Backup;

namespace PantryDeskCore.Application;

/// <summary>
/// Lists each way the entry screen can close, from cancel to sign-in or a request for setup.
/// </summary>
public enum EntryScreenOutcome
{
    Cancelled,
    GetStarted,
    Restore,
    Demo,
    SignedIn,
    NeedsInitialSetup
}

public enum GetStartedStepSaveResult
{
    Invalid,
    Valid,
    ValidWithWarning
}

public enum GetStartedWizardMode
{
    Create,
    Repair
}

public enum GetStartedWizardOutcome
{
    Cancelled,
    Completed
}

public enum RestoreWizardOutcome
{
    Restored,
    Cancelled
}

public enum RestoreFailedPromptChoice
{
    Retry,
    Cancel
}

public interface IStartupCallbacks
{
    Task<GetStartedWizardResult> ShowGetStartedWizardAsync(GetStartedWizardMode mode);

    Task NotifyFirstRunProvisioningCompleteAsync();

    Task<EntryScreenResult> ShowLoginAsync(EntryScreenContext context);

    Task<RestoreWizardOutcome> ShowRestoreWizardAsync(IReadOnlyList<BackupEntry> availableBackups);

    Task<string?> PromptForRestorePassphraseAsync(string backupLabel, string? errorMessage = null);

    Task<RestoreFailedPromptChoice> ShowRestoreFailedPromptAsync(string reason);
}
