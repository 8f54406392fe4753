/*
 * View model for a restore wizard that restores from either a listed cloud backup or a local file
 * chosen through a view-supplied picker, using an admin password. `RestoreCommand` is enabled only
 * when a password is entered, no restore is running and the chosen source has a selection.
 * `ExecuteRestoreAsync` marks the wizard busy on the UI thread, builds a `PendingRestoreRequest`,
 * runs one restore attempt through `StartupRestoreService` and maps the outcome. Success or
 * cancellation completes the `Completion` task. Errors go through `SetErrorAsync`, which clears
 * busy and the password and leaves the wizard open for another try.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskCore.Application;
using PantryDeskCore.Backup;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>Wizard item that pairs a cloud backup entry with a human-readable label for pickers.</summary>
public sealed record CloudBackupListItem(
    BackupEntry Entry,
    string DisplayText);

public sealed class RestoreWizardViewModel : ViewModelBase
{
    private readonly AppViewModel _app;
    private readonly B2BackupConfig? _b2Config;
    /// <summary>
    /// TrySetResult makes the first outcome final, so a later Cancel after Restored is ignored;
    /// continuations run asynchronously rather than inline inside the command that sets the result.
    /// </summary>
    private readonly TaskCompletionSource<RestoreWizardOutcome> _completion
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private bool _restoreFromCloud = true;
    private CloudBackupListItem? _selectedCloudBackupItem;
    /// <summary>
    /// Starts as null; every reader uses IsNullOrEmpty or IsNullOrWhiteSpace, so null and empty
    /// both mean no file chosen.
    /// </summary>
    private string _localBackupPath = null!;
    private string _adminPassword = string.Empty;
    private string _errorMessage = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isBusy;

    public RestoreWizardViewModel(
        AppViewModel app,
        System.Collections.Generic.IReadOnlyList<BackupEntry> cloudBackups,
        B2BackupConfig? b2Config)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _b2Config = b2Config;
        CloudBackups = new ObservableCollection<CloudBackupListItem>(
            cloudBackups.Select(e => new CloudBackupListItem(
                e,
                $"{e.FileName} ({FormatBackupTimestamp(e)})")));
        HasCloudBackups = CloudBackups.Count > 0;
        // Overrides the field's default of true, so the wizard opens in local mode when the cloud
        // list is empty.
        RestoreFromCloud = HasCloudBackups;

        // Tuple items are password, busy, cloud mode, cloud selection and local path. For example,
        // with password "x", not busy, local mode and path "  ", the result is false because the
        // path is whitespace.
        var restoreCanExecute =
            this.WhenAnyValue(
                    x => x.AdminPassword,
                    x => x.IsBusy,
                    x => x.RestoreFromCloud,
                    x => x.SelectedCloudBackupItem,
                    x => x.LocalBackupPath)
                .Select(t => !t.Item2
                    && !string.IsNullOrEmpty(t.Item1)
                    && (t.Item3
                        ? t.Item4 != null
                        : !string.IsNullOrWhiteSpace(t.Item5)))
                .ObserveOn(RxSchedulers.MainThreadScheduler);

        RestoreCommand =
            ReactiveCommand.CreateFromTask(
                ExecuteRestoreAsync,
                restoreCanExecute);

        // Cancel and file picking are both disabled while a restore is running.
        CancelCommand =
            ReactiveCommand.Create(
                ExecuteCancel,
                this.WhenAnyValue(x => x.IsBusy)
                    .Select(b => !b));

        PickLocalFileCommand =
            ReactiveCommand.CreateFromTask(
                PickLocalFileAsync,
                this.WhenAnyValue(x => x.IsBusy).Select(b => !b));

        // The view registers the handler that shows the picker; ReactiveUI throws when Handle is
        // called and no handler is registered.
        OpenLocalBackupPicker =
            new Interaction<Unit, string?>();
    }

    public ObservableCollection<CloudBackupListItem> CloudBackups { get; }

    public bool HasCloudBackups { get; }

    public bool IsCloudConfigured => _b2Config != null;

    public bool RestoreFromCloud
    {
        get => _restoreFromCloud;
        set
        {
            this.RaiseAndSetIfChanged(ref _restoreFromCloud, value);
            // Both radio-style properties share one field, so switching modes must notify
            // RestoreFromLocal as well.
            this.RaisePropertyChanged(nameof(RestoreFromLocal));
        }
    }

    public bool RestoreFromLocal
    {
        get => !_restoreFromCloud;
        set => RestoreFromCloud = !value;
    }

    public CloudBackupListItem? SelectedCloudBackupItem
    {
        get => _selectedCloudBackupItem;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedCloudBackupItem, value);
        }
    }

    public string LocalBackupPath
    {
        get => _localBackupPath;
        // Only the picker sets the path, and the three display properties derived from it are
        // refreshed together.
        private set
        {
            this.RaiseAndSetIfChanged(ref _localBackupPath, value);
            this.RaisePropertyChanged(nameof(HasLocalBackupSelected));
            this.RaisePropertyChanged(nameof(LocalBackupFileName));
            this.RaisePropertyChanged(nameof(LocalBackupSavedText));
        }
    }

    public bool HasLocalBackupSelected =>
        !string.IsNullOrEmpty(LocalBackupPath);

    public string? LocalBackupFileName =>
        !string.IsNullOrEmpty(LocalBackupPath)
            ? Path.GetFileName(LocalBackupPath)
            : null;

    /// <summary>
    /// Null when no file is chosen or the helper cannot derive a timestamp from the path.
    /// </summary>
    public string? LocalBackupSavedText
    {
        get
        {
            if (string.IsNullOrEmpty(LocalBackupPath))
                return null;

            var timestamp = TryGetLocalBackupTimestamp(LocalBackupPath);
            return timestamp != null
                ? $"Backup saved: {timestamp}"
                : null;
        }
    }

    private static string? TryGetLocalBackupTimestamp(string path) =>
        LocalBackupTimestampHelper.TryFormatCleanTimestamp(path);

    public string AdminPassword
    {
        get => _adminPassword;
        set => this.RaiseAndSetIfChanged(ref _adminPassword, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public ReactiveCommand<Unit, Unit> RestoreCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public ReactiveCommand<Unit, Unit> PickLocalFileCommand { get; }

    public Interaction<Unit, string?> OpenLocalBackupPicker { get; }

    public Task<RestoreWizardOutcome> Completion => _completion.Task;

    /// <summary>
    /// Lets the host cancel from outside, for example when the window closes; it has no effect once
    /// Completion already holds a result.
    /// </summary>
    public void CancelWizard() =>
        _completion.TrySetResult(RestoreWizardOutcome.Cancelled);

    /// <summary>
    /// Converts to the local time zone and formats it with the invariant culture as "yyyy-MM-dd
    /// HH:mm:ss".
    /// </summary>
    public static string FormatBackupTimestamp(BackupEntry entry) =>
        entry.Timestamp.LocalDateTime.ToString(
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture);

    private void ExecuteCancel()
    {
        _completion.TrySetResult(RestoreWizardOutcome.Cancelled);
    }

    private async Task PickLocalFileAsync()
    {
        var path = await OpenLocalBackupPicker.Handle(Unit.Default);
        // A null or blank result, such as a dismissed picker, leaves the previous path and mode
        // untouched.
        if (!string.IsNullOrWhiteSpace(path))
        {
            LocalBackupPath = path;
            // Choosing a file switches to local mode and clears any error from an earlier attempt.
            RestoreFromCloud = false;
            ErrorMessage = string.Empty;
        }
    }

    private async Task ExecuteRestoreAsync()
    {
        // Captured before anything else because SetErrorAsync clears AdminPassword.
        var password = AdminPassword;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ErrorMessage = string.Empty;
            StatusMessage = "Restoring backup…";
            IsBusy = true;
        });

        try
        {
            PendingRestoreRequest request;
            // Repeats the can-execute rules as a guard in case the source or selection changed
            // before execution.
            if (RestoreFromCloud)
            {
                if (SelectedCloudBackupItem == null)
                {
                    await SetErrorAsync("Select a cloud backup to restore.");
                    return;
                }

                request = PendingRestoreRequestFactory
                    .FromCloudBackup(SelectedCloudBackupItem.Entry);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(LocalBackupPath))
                {
                    await SetErrorAsync("Select a local backup file to restore.");
                    return;
                }

                request = PendingRestoreRequestFactory
                    .FromLocalFile(LocalBackupPath);
            }

            // ConfigureAwait(false) lets the code after this await run off the UI thread, which is
            // why later property changes go through SetErrorAsync's dispatcher call.
            var attempt =
                await StartupRestoreService.TryFirstRunInlineRestoreOnceAsync(
                    request,
                    password,
                    _app.BackupPassphraseService,
                    _app.BackupPassphraseStore,
                    _b2Config).ConfigureAwait(false);

            switch (attempt.Outcome)
            {
                case FirstRunRestoreAttemptOutcome.Success:
                    // IsBusy stays true and the status text remains, so the commands stay disabled
                    // after a successful restore.
                    _completion.TrySetResult(RestoreWizardOutcome.Restored);
                    break;

                case FirstRunRestoreAttemptOutcome.WrongPassphrase:
                    await SetErrorAsync(
                        "Incorrect passphrase. Check the password used when this backup was created.");
                    break;

                default:
                    // Any other outcome shows the attempt's own message, or a generic one when it
                    // has none.
                    await SetErrorAsync(
                        attempt.ErrorMessage ?? "Restore failed.");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from building the request or from the restore itself are shown as an
            // error, and the wizard stays open.
            await SetErrorAsync(ex.Message);
        }
    }

    private async Task SetErrorAsync(string message)
    {
        // Runs on the UI thread and clears the password, which disables RestoreCommand until the
        // user types it again.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ErrorMessage = message;
            StatusMessage = string.Empty;
            AdminPassword = string.Empty;
            IsBusy = false;
        });
    }
}
