/*
 * View model for a passphrase prompt shown when a backup cannot be decrypted. It holds the backup
 * label, the typed passphrase and an optional error message, and `ShowInitialPrompt` is true only
 * while that error is empty. `UnlockCommand`, `CancelCommand` and `RequestSessionCancel` all
 * report the user's decision through the `ChoiceRequested` event: Unlock sends the passphrase and
 * Cancel sends null.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class RestorePassphraseModalViewModel : ReactiveObject
{
    public const string TitleText =
        "Unlock backup";

    public const string InitialPromptMessage =
        "Couldn't decrypt the backup. This usually means an incorrect passphrase, but it can also mean the backup file is damaged or incomplete. Enter the passphrase to try again, or Cancel.";

    /// <summary>
    /// Raised with Unlock and the current passphrase, or with Cancel and null; if nothing is
    /// subscribed, choosing does nothing.
    /// </summary>
    public event Action<RestorePassphraseModalChoice, string?>? ChoiceRequested;

    private string _backupLabel = string.Empty;
    private string _passphrase = string.Empty;
    private string _errorMessage = string.Empty;

    public RestorePassphraseModalViewModel(
        string backupLabel,
        string? errorMessage = null)
    {
        BackupLabel = backupLabel;
        ErrorMessage = errorMessage ?? string.Empty;

        // Emits true once the passphrase is non-empty; because IsNullOrEmpty is used, a passphrase
        // of only spaces still enables Unlock.
        var canUnlock =
            this.WhenAnyValue(x => x.Passphrase)
                .Select(p => !string.IsNullOrEmpty(p));

        UnlockCommand =
            ReactiveCommand.Create(
                () =>
                {
                    ChoiceRequested?.Invoke(
                        RestorePassphraseModalChoice.Unlock,
                        Passphrase);
                },
                canUnlock);

        CancelCommand =
            ReactiveCommand.Create(() =>
            {
                ChoiceRequested?.Invoke(
                    RestorePassphraseModalChoice.Cancel,
                    null);
            });
    }

    public string BackupLabel
    {
        get => _backupLabel;
        set => this.RaiseAndSetIfChanged(
            ref _backupLabel, value);
    }

    /// <summary>
    /// A null error passed to the constructor becomes empty, so a fresh modal shows the initial
    /// prompt rather than an error.
    /// </summary>
    public bool ShowInitialPrompt =>
        string.IsNullOrEmpty(ErrorMessage);

    public string Passphrase
    {
        get => _passphrase;
        set => this.RaiseAndSetIfChanged(
            ref _passphrase, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            this.RaiseAndSetIfChanged(
                ref _errorMessage, value);

            // ShowInitialPrompt is computed, so it gets no notification of its own; it is raised
            // here on every set, even when the message did not change.
            this.RaisePropertyChanged(
                nameof(ShowInitialPrompt));
        }
    }

    public ReactiveCommand<Unit, Unit> UnlockCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Sends the same Cancel choice as CancelCommand, but directly, for callers in this assembly
    /// that do not go through the command.
    /// </summary>
    internal void RequestSessionCancel()
    {
        ChoiceRequested?.Invoke(
            RestorePassphraseModalChoice.Cancel,
            null);
    }
}
