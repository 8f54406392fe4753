using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using PantryDeskCore.Application;
using PantryDeskCore.Backup;

namespace PantryDeskApp.Services;

/// <summary>
/// Drives the app from launch to an open shell through <see cref="IStartupCallbacks"/>:
/// <list type="number">
/// <item>A restore staged in the last session (Admin restore, newer-backup prompt) is applied
/// first, with the stored backup passphrase or, failing that, one the user types.</item>
/// <item>The entry screen is shown. Without a database it offers Get Started, Restore and Try Demo;
/// with one it offers sign-in (and Try Demo).</item>
/// <item>Get Started runs the setup wizard, writes the database and returns to the entry screen;
/// Restore runs the restore wizard and returns to the entry screen with a success note; a sign-in
/// that finds role passwords missing runs the wizard in repair mode and returns there too.</item>
/// <item>Sign-in or demo ends the flow with the shell for the role (the entry screen has already
/// opened it); a closed window ends it with <see cref="MainShell.Exit"/>.</item>
/// </list>
/// </summary>
public sealed class ApplicationStartup
{
    private const string RestoreSuccessMessage = "Backup restored. Sign in to continue.";
    private const string WrongPassphraseMessage =
        "Incorrect passphrase. Check the password used when this backup was created.";

    private readonly BackupPassphraseService _passphraseService;
    private readonly IBackupPassphraseStore _store;

    public ApplicationStartup(BackupPassphraseService passphraseService, IBackupPassphraseStore store)
    {
        _passphraseService = passphraseService ?? throw new ArgumentNullException(nameof(passphraseService));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<StartupResult> RunAsync(IStartupCallbacks callbacks)
    {
        ArgumentNullException.ThrowIfNull(callbacks);

        var restoreMessage = string.Empty;
        var coldRestoreSucceeded = false;

        if (PendingRestoreRequest.Exists() && await ApplyPendingRestoreAsync(callbacks))
        {
            restoreMessage = RestoreSuccessMessage;
            coldRestoreSucceeded = true;
        }

        while (true)
        {
            var context = new EntryScreenContext(
                restoreMessage,
                coldRestoreSucceeded,
                new StartupDatabaseBootstrap(_passphraseService, _store),
                OrchestratorAwaitingCompletion: true);
            var entry = await callbacks.ShowLoginAsync(context);

            switch (entry.Outcome)
            {
                case EntryScreenOutcome.SignedIn:
                case EntryScreenOutcome.Demo:
                    var role = entry.Role ?? string.Empty;
                    return new StartupResult(
                        string.Equals(role, "Deck", StringComparison.Ordinal) ? MainShell.Deck : MainShell.EntryAdmin,
                        role);

                case EntryScreenOutcome.GetStarted:
                    if (await RunGetStartedWizardAsync(callbacks, GetStartedWizardMode.Create))
                    {
                        restoreMessage = string.Empty;
                    }

                    break;

                case EntryScreenOutcome.NeedsInitialSetup:
                    await RunGetStartedWizardAsync(callbacks, GetStartedWizardMode.Repair);
                    break;

                case EntryScreenOutcome.Restore:
                    if (await RunRestoreWizardAsync(callbacks))
                    {
                        restoreMessage = RestoreSuccessMessage;
                        coldRestoreSucceeded = true;
                    }

                    break;

                default:
                    return new StartupResult(MainShell.Exit, string.Empty);
            }
        }
    }

    /// <summary>
    /// Shows the setup wizard and, when it completes, writes the draft: everything for Create,
    /// only the role passwords for Repair. Returns true when something was written.
    /// </summary>
    private async Task<bool> RunGetStartedWizardAsync(IStartupCallbacks callbacks, GetStartedWizardMode mode)
    {
        var result = await callbacks.ShowGetStartedWizardAsync(mode);
        if (result.Outcome != GetStartedWizardOutcome.Completed || result.Draft is null)
        {
            return false;
        }

        var draft = result.Draft;
        await Task.Run(() =>
        {
            if (mode == GetStartedWizardMode.Create)
            {
                FirstRunProvisioningService.CommitCreate(draft, _passphraseService, _store);
            }
            else
            {
                FirstRunProvisioningService.CommitRepair(draft, _passphraseService, _store);
            }
        });

        await callbacks.NotifyFirstRunProvisioningCompleteAsync();
        return true;
    }

    /// <summary>
    /// Lists the cloud backups (none when cloud backup is not configured or cannot be reached) and
    /// shows the restore wizard, which restores in place. Returns true when a backup was restored.
    /// </summary>
    private static async Task<bool> RunRestoreWizardAsync(IStartupCallbacks callbacks)
    {
        IReadOnlyList<BackupEntry> backups = Array.Empty<BackupEntry>();
        try
        {
            var config = B2BackupConfigProvider.Resolve();
            if (config is not null)
            {
                backups = await new BackupRestoreService().ListB2BackupsAsync(config);
            }
        }
        catch (Exception)
        {
            // Offline or misconfigured: the wizard still offers a local backup file.
        }

        return await callbacks.ShowRestoreWizardAsync(backups) == RestoreWizardOutcome.Restored;
    }

    /// <summary>
    /// Applies the waiting restore request. The stored backup passphrase is tried first; when it is
    /// missing or wrong the user is asked for one until it works or they cancel. Other failures
    /// offer Retry or Cancel. A cancelled restore is moved aside so the next start does not ask again.
    /// </summary>
    private async Task<bool> ApplyPendingRestoreAsync(IStartupCallbacks callbacks)
    {
        var request = PendingRestoreRequest.Load();
        if (request is null)
        {
            return false;
        }

        var config = request.Source == PendingRestoreSource.Cloud ? B2BackupConfigProvider.Resolve() : null;
        var label = request.BackupFileName
            ?? (request.LocalFilePath is { } localPath ? Path.GetFileName(localPath) : "backup");

        string? passphrase = _store.TryLoad(out var stored) && !string.IsNullOrEmpty(stored) ? stored : null;
        var usingStored = passphrase is not null;
        string? errorMessage = null;

        while (true)
        {
            if (passphrase is null)
            {
                await WaitForMainWindowLoadedAsync();
                passphrase = await callbacks.PromptForRestorePassphraseAsync(label, errorMessage);
                if (passphrase is null)
                {
                    AbandonPendingRestore(request);
                    return false;
                }
            }

            var attempt = await StartupRestoreService.TryFirstRunInlineRestoreOnceAsync(
                request,
                passphrase,
                _passphraseService,
                _store,
                config);

            switch (attempt.Outcome)
            {
                case FirstRunRestoreAttemptOutcome.Success:
                    return true;

                case FirstRunRestoreAttemptOutcome.WrongPassphrase:
                    // The stored passphrase failing is not the user's mistake, so the first prompt
                    // after it shows no error.
                    errorMessage = usingStored ? null : WrongPassphraseMessage;
                    usingStored = false;
                    passphrase = null;
                    break;

                default:
                    await WaitForMainWindowLoadedAsync();
                    var choice = await callbacks.ShowRestoreFailedPromptAsync(attempt.ErrorMessage ?? "Restore failed.");
                    if (choice != RestoreFailedPromptChoice.Retry)
                    {
                        AbandonPendingRestore(request);
                        return false;
                    }

                    break;
            }
        }
    }

    private static void AbandonPendingRestore(PendingRestoreRequest request)
    {
        PendingRestoreRequest.QuarantineFailed();
        if (!string.IsNullOrEmpty(request.StagedEncryptedBlobPath))
        {
            DatabaseRestorePaths.TryDeleteEncryptedStagingBlob(request.StagedEncryptedBlobPath);
        }
    }

    /// <summary>
    /// The restore prompts are overlays on the main window, which can only show them once it has
    /// loaded; startup begins before that.
    /// </summary>
    private static Task WaitForMainWindowLoadedAsync()
    {
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
                || window.IsLoaded)
            {
                return;
            }

            var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => loaded.TrySetResult();
            window.Loaded += OnLoaded;
            try
            {
                if (!window.IsLoaded)
                {
                    await loaded.Task;
                }
            }
            finally
            {
                window.Loaded -= OnLoaded;
            }
        });
    }
}
