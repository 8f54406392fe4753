/*
 * Backs the prompt shown when a cloud backup is newer than the local database. It shows the
 * backup's file name and time, and it reports the user's Restore now or Not now choice through
 * ChoiceRequested.
 */
using System.Globalization;
using System.Reactive;
using PantryDeskCore.Backup;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>Restore / Not now choice when a newer B2 backup exists than local DB.</summary>
public sealed class NewerBackupAvailableModalViewModel : ReactiveObject
{
    public const string TitleText = "Newer cloud backup available";
    public const string BodyText = "A newer backup from another computer is available. I recommend restoring it now so this computer has the latest pantry data. Without it, your records may not match what other volunteers entered.";

    public NewerBackupAvailableModalViewModel(BackupEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        FileName = entry.FileName;
        // Converts the backup time to local time and formats it with a fixed invariant pattern, so
        // the text does not change with the machine's culture.
        Timestamp = entry.Timestamp.LocalDateTime.ToString(
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture);

        RestoreNowCommand = ReactiveCommand.Create(() =>
            ChoiceRequested?.Invoke(NewerBackupAvailableModalChoice.RestoreNow));

        NotNowCommand = ReactiveCommand.Create(() =>
            ChoiceRequested?.Invoke(NewerBackupAvailableModalChoice.NotNow));
    }

    public event Action<NewerBackupAvailableModalChoice>? ChoiceRequested;

    public string FileName { get; }

    public string Timestamp { get; }

    public ReactiveCommand<Unit, Unit> RestoreNowCommand { get; }

    public ReactiveCommand<Unit, Unit> NotNowCommand { get; }

    /// <summary>
    /// Dismissing the modal any other way counts as Not now. If no handler is attached, nothing
    /// happens.
    /// </summary>
    public void RequestDismiss() =>
        ChoiceRequested?.Invoke(NewerBackupAvailableModalChoice.NotNow);
}
