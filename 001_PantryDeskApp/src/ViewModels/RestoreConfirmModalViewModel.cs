/*
 * Holds the last confirmation step before a cloud backup restore is staged. It shows the chosen
 * backup's file name and time, and it reports Confirm or Cancel through ChoiceRequested.
 */
using System.Reactive;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>Final confirmation before staging a B2 database restore.</summary>
public sealed class RestoreConfirmModalViewModel : ReactiveObject
{
    public const string TitleText = "Restore backup?";
    public const string BodyText =
        "PantryDesk will close and replace the local database on next launch. Make sure you selected the correct backup.";

    private string _fileName = string.Empty;
    private string _timestamp = string.Empty;

    public RestoreConfirmModalViewModel(string fileName, string timestamp)
    {
        FileName = fileName;
        Timestamp = timestamp;

        ConfirmCommand = ReactiveCommand.Create(() =>
            ChoiceRequested?.Invoke(RestoreConfirmModalChoice.Confirm));

        CancelCommand = ReactiveCommand.Create(() =>
            ChoiceRequested?.Invoke(RestoreConfirmModalChoice.Cancel));
    }

    public event Action<RestoreConfirmModalChoice>? ChoiceRequested;

    /// <summary>
    /// Settable and change-notifying, so the backup shown can be updated while the prompt is open.
    /// </summary>
    public string FileName
    {
        get => _fileName;
        set => this.RaiseAndSetIfChanged(ref _fileName, value);
    }

    public string Timestamp
    {
        get => _timestamp;
        set => this.RaiseAndSetIfChanged(ref _timestamp, value);
    }

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Lets code in the same assembly end the prompt as a Cancel, the same result as the Cancel
    /// button. If no handler is attached, it does nothing.
    /// </summary>
    internal void RequestSessionCancel() =>
        ChoiceRequested?.Invoke(RestoreConfirmModalChoice.Cancel);
}
