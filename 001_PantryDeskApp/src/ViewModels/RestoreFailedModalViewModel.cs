/*
 * Backs the prompt shown after a cloud restore fails. It carries the failure reason and a fixed
 * message that existing data is unchanged, and it reports Retry or Cancel through ChoiceRequested.
 */
using System.Reactive;
using PantryDeskCore.Application;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>Retry / Cancel choice when B2 restore fails.</summary>
public sealed class RestoreFailedModalViewModel : ReactiveObject
{
    public const string TitleText = "Restore failed";

    private string _reason = string.Empty;

    public const string UnchangedText = "Your existing data is unchanged.";

    public RestoreFailedModalViewModel(string reason)
    {
        Reason = reason;

        RetryCommand = ReactiveCommand.Create(() =>
            ChoiceRequested?.Invoke(RestoreFailedPromptChoice.Retry));

        CancelCommand = ReactiveCommand.Create(() =>
            ChoiceRequested?.Invoke(RestoreFailedPromptChoice.Cancel));
    }

    public event Action<RestoreFailedPromptChoice>? ChoiceRequested;

    public string Reason
    {
        get => _reason;
        set => this.RaiseAndSetIfChanged(ref _reason, value);
    }

    public ReactiveCommand<Unit, Unit> RetryCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Lets code in the same assembly close the prompt as a Cancel, matching the Cancel button.
    /// </summary>
    internal void RequestSessionCancel() =>
        ChoiceRequested?.Invoke(RestoreFailedPromptChoice.Cancel);
}
