/*
 * Implements the startup callbacks by building each screen's view model on the Avalonia UI thread,
 * pointing the app shell at it, and then awaiting that model's Completion task off the UI thread.
 * The login screen, get-started wizard and restore wizard are kept in fields while they are open,
 * so closing the main window can cancel whichever one is still pending. Modal prompts go through
 * the app's modal service. Each modal is hidden in a finally block, so it is hidden whether the
 * wait returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.Configuration;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Services;
using PantryDeskCore.Application;
using PantryDeskCore.Backup;

namespace PantryDeskApp.Startup;

/// <summary>
/// Avalonia implementation of <see cref="IStartupCallbacks"/>:
/// inline login screen, modal prompts, and restore wizard for <see cref="ApplicationStartup"/>.
/// </summary>
public sealed class AvaloniaStartupCallbacks : IStartupCallbacks
{
    private readonly AppViewModel _app;
    private LoginViewModel? _activeLogin;
    private GetStartedWizardViewModel? _activeGetStartedWizard;
    private RestoreWizardViewModel? _activeRestoreWizard;

    /// <summary>
    /// Creates callbacks bound to the app shell (modal host + login view).
    /// </summary>
    public AvaloniaStartupCallbacks(AppViewModel app)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
    }

    /// <inheritdoc />
    public async Task<GetStartedWizardResult> ShowGetStartedWizardAsync(GetStartedWizardMode mode)
    {
        // Construction and navigation both run on the UI thread. Only the view model comes back,
        // so its Completion can be awaited without holding the UI thread.
        GetStartedWizardViewModel wizard = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var vm = new GetStartedWizardViewModel(mode);
            _activeGetStartedWizard = vm;
            _app.NavigateToStartupFlow(vm);
            return vm;
        });

        // ConfigureAwait(false) lets the rest of the method continue off the UI thread. The field
        // is cleared only after the wizard has reported a result.
        GetStartedWizardResult result = await wizard.Completion.ConfigureAwait(false);
        _activeGetStartedWizard = null;
        return result;
    }

    /// <inheritdoc />
    public Task NotifyFirstRunProvisioningCompleteAsync()
    {
        // Refreshes the shell's passphrase state and the Admin tab's data backup section on the UI
        // thread. GetTask turns the dispatcher operation into a Task the caller can await.
        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            _app.NotifyBackupPassphraseStateChanged();
            _app.GetSessionTab<AdminViewModel>(Services.ShellTab.Admin)
                .DataBackup.NotifyPassphraseStateChanged();
        }).GetTask();
    }

    /// <inheritdoc />
    public async Task<EntryScreenResult> ShowLoginAsync(EntryScreenContext context)
    {
        LoginViewModel login = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var vm = new LoginViewModel(_app, context);
            _activeLogin = vm;
            _app.NavigateToStartupFlow(vm);
            return vm;
        });

        EntryScreenResult result = await login.Completion.ConfigureAwait(false);
        _activeLogin = null;
        return result;
    }

    /// <inheritdoc />
    public async Task<RestoreWizardOutcome> ShowRestoreWizardAsync(IReadOnlyList<BackupEntry> availableBackups)
    {
        // The backup config is resolved on the caller's thread, before anything is dispatched to
        // the UI thread.
        var b2Config = B2BackupConfigProvider.Resolve();

        // The inner await gets the view model back from the UI thread. The outer await waits on
        // that model's Completion.
        RestoreWizardOutcome outcome = await (await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var vm = new RestoreWizardViewModel(_app, availableBackups, b2Config);
            _activeRestoreWizard = vm;
            _app.NavigateToStartupFlow(vm);
            return vm;
        })).Completion.ConfigureAwait(false);

        _activeRestoreWizard = null;
        return outcome;
    }

    /// <inheritdoc />
    public async Task<string?> PromptForRestorePassphraseAsync(string backupLabel, string? errorMessage = null)
    {
        // The view model is created on the caller's thread. Only the wait for the user's choice is
        // dispatched to the UI thread.
        var vm = new RestorePassphraseModalViewModel(backupLabel, errorMessage);
        try
        {
            (RestorePassphraseModalChoice choice, string? passphrase) = await Dispatcher.UIThread.InvokeAsync(
                () => _app.ModalService.WaitForRestorePassphraseChoiceAsync(vm)).ConfigureAwait(false);

            // Unlock with an empty passphrase is treated like cancel, so callers see null in both
            // cases.
            return choice == RestorePassphraseModalChoice.Unlock && !string.IsNullOrEmpty(passphrase)
                ? passphrase
                : null;
        }
        finally
        {
            // Runs whether a choice came back or the wait threw, so the passphrase modal never
            // stays on screen.
            await Dispatcher.UIThread.InvokeAsync(() => _app.ModalService.HideRestorePassphrase());
        }
    }

    /// <inheritdoc />
    public async Task<RestoreFailedPromptChoice> ShowRestoreFailedPromptAsync(string reason)
    {
        var vm = new RestoreFailedModalViewModel(reason);
        try
        {
            // The modal service returns the user's choice directly. The finally below hides the
            // modal even if the wait fails.
            return await Dispatcher.UIThread.InvokeAsync(
                () => _app.ModalService.WaitForRestoreFailedChoiceAsync(vm)).ConfigureAwait(false);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => _app.ModalService.HideRestoreFailed());
        }
    }

    /// <inheritdoc />
    public void OnMainWindowClosed()
    {
        // Each screen that is still open is cancelled. The ?. operator skips screens that are not
        // open, and clearing the fields stops a second close from cancelling the same screen
        // again.
        _activeLogin?.CancelLogin();
        _activeLogin = null;
        _activeGetStartedWizard?.CancelWizard();
        _activeGetStartedWizard = null;
        _activeRestoreWizard?.CancelWizard();
        _activeRestoreWizard = null;
    }

}
