/*
 * Backs the admin screen that purges old household data. It loads the retention years and last
 * purge date from the config table, and the auto-purge flag from machine-local state. Preview
 * reads the reporting-period start and shows a purge preview in a modal, whose confirm callback
 * runs ExecutePurgeAsync(true). A purge first takes a database snapshot, encrypts it with the
 * backup passphrase and uploads it. Only then does it delete rows, upload a JSON report and record
 * the purge date. IsBusy and demo mode gate both commands.
 */
using System;
using System.Reactive;
using System.Text;
using System.Threading.Tasks;
using PantryDeskApp.Configuration;
using PantryDeskApp.Services;
using PantryDeskCore;
using ReactiveUI;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Infrastructure;
using PantryDeskCore.Models;
using PantryDeskCore.Backup;
using PantryDeskCore.Security;
using PantryDeskCore.Services;

namespace PantryDeskApp.ViewModels.Admin;

public sealed class AdminPurgeViewModel : ViewModelBase
{
    private readonly OverlayModalService _modalService;
    private readonly B2BackupService _b2BackupService;
    /// <summary>
    /// Resolved once in the constructor; when it is null, ExecutePurgeAsync stops before any
    /// snapshot is taken or any row is deleted.
    /// </summary>
    private readonly B2BackupConfig? _b2Config;
    private readonly BackupPassphraseService _passphraseService;
    /// <summary>
    /// May be null; it is only handed to CloudBackupCoordinator.TryUnlockFromStore before the
    /// passphrase is read.
    /// </summary>
    private readonly IBackupPassphraseStore? _passphraseStore;
    private int _yearsToKeep;
    private bool _autoPurgeEnabled;
    private bool _isBusy;
    private bool _statusIsSuccess;
    private string _lastPurgeDateDisplay = "Never";
    private string _statusMessage = string.Empty;

    public AdminPurgeViewModel(OverlayModalService modalService, BackupPassphraseService passphraseService, IBackupPassphraseStore? passphraseStore)
    {
        _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));
        _b2BackupService = new B2BackupService();
        _b2Config = B2BackupConfigProvider.Resolve();
        _passphraseService = passphraseService ?? throw new ArgumentNullException(nameof(passphraseService));
        _passphraseStore = passphraseStore;

        // LoadConfig runs before the commands exist, so the loaded values are already in place
        // when the canAct observable is built.
        LoadConfig();
        // Both commands are disabled while an operation is running or when the app is in demo
        // mode.
        var canAct = this.WhenAnyValue(x => x.IsBusy, x => x.IsDemoMode, (busy, demo) => !busy && !demo);
        PreviewPurgeCommand = ReactiveCommand.CreateFromTask(PreviewPurgeAsync, canAct);
        SaveCommand = ReactiveCommand.Create(SaveSettings, canAct);
    }

    public bool IsDemoMode => AppConfig.IsDemoMode;

    public string DemoModePurgeNotice =>
        "Data purge is unavailable in Demo Mode.";

    public int YearsToKeep
    {
        get => _yearsToKeep;
        set
        {
            // Out-of-range input is pulled to the nearest bound, so 2 becomes 3 and 12 becomes 10.
            var clamped = Math.Clamp(value, 3, 10);
            this.RaiseAndSetIfChanged(ref _yearsToKeep, clamped);
        }
    }

    public bool AutoPurgeEnabled
    {
        get => _autoPurgeEnabled;
        set
        {
            // The toggle takes effect in the view model first, and a failed machine-local write is
            // swallowed, so the UI keeps the new value even if it was not persisted.
            this.RaiseAndSetIfChanged(ref _autoPurgeEnabled, value);
            try
            {
                MachineLocalState.SetAutoPurgeEnabled(value);
            }
            catch
            {
            }
        }
    }

    public string LastPurgeDateDisplay
    {
        get => _lastPurgeDateDisplay;
        private set => this.RaiseAndSetIfChanged(ref _lastPurgeDateDisplay, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public bool StatusIsSuccess
    {
        get => _statusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _statusIsSuccess, value);
    }

    public ReactiveCommand<Unit, Unit> PreviewPurgeCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    /// <summary>
    /// The auto-purge flag is written to the backing field, with a manual change notification, so
    /// the setter does not write the value it just loaded back to machine-local state. On first run
    /// the database is not read and defaults are used.
    /// </summary>
    private void LoadConfig()
    {
        if (AppFirstRunDetector.IsFirstRun(DatabaseManager.GetDatabasePath()))
        {
            YearsToKeep = 5;
            _autoPurgeEnabled = MachineLocalState.Load().AutoPurgeEnabled;
            this.RaisePropertyChanged(nameof(AutoPurgeEnabled));
            LastPurgeDateDisplay = "Never";
            return;
        }

        _autoPurgeEnabled = MachineLocalState.Load().AutoPurgeEnabled;
        this.RaisePropertyChanged(nameof(AutoPurgeEnabled));

        using var connection = DatabaseManager.GetConnection();
        try
        {
            DatabaseManager.OpenWithForeignKeys(connection);

            var yearsToKeepRaw = ConfigRepository.GetValue(connection, "purge_years_to_keep");
            // A missing or non-numeric value falls back to 5, and a stored value of 2 becomes 3.
            if (yearsToKeepRaw is not null && int.TryParse(yearsToKeepRaw, out var yearsToKeep))
            {
                YearsToKeep = Math.Clamp(yearsToKeep, 3, 10);
            }
            else
            {
                YearsToKeep = 5;
            }

            var lastPurgeDateRaw = ConfigRepository.GetValue(connection, "last_purge_date");
            // The stored text is parsed with the current culture but always shown in invariant
            // yyyy-MM-dd form; blank or unparsable text shows "Never".
            if (!string.IsNullOrWhiteSpace(lastPurgeDateRaw) && DateTime.TryParse(lastPurgeDateRaw, out var lastPurgeDate))
            {
                LastPurgeDateDisplay = lastPurgeDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                LastPurgeDateDisplay = "Never";
            }
        }
        catch
        {
            // Any failure while opening or reading the database resets every field to the
            // first-run defaults.
            YearsToKeep = 5;
            _autoPurgeEnabled = MachineLocalState.Load().AutoPurgeEnabled;
            this.RaisePropertyChanged(nameof(AutoPurgeEnabled));
            LastPurgeDateDisplay = "Never";
        }
    }

    private async Task PreviewPurgeAsync()
    {
        // The admin check sits before the try, so its failure is not turned into a status message
        // here.
        PermissionChecker.RequireAdmin();
        if (IsDemoMode)
        {
            SetStatus(DemoModePurgeNotice, false);
            return;
        }

        IsBusy = true;
        ClearStatus();

        try
        {
            using var connection = DatabaseManager.GetConnection();
            DatabaseManager.OpenWithForeignKeys(connection);

            // A missing or non-integer setting falls back to 1, so the reporting period starts on
            // January 1 by default.
            var reportingPeriodStartMonth = ReadConfigInt(connection, "reporting_period_start_month", 1);
            var reportingPeriodStartDay = ReadConfigInt(connection, "reporting_period_start_day", 1);

            var preview = PurgeService.GetPurgePreview(connection, YearsToKeep, reportingPeriodStartMonth, reportingPeriodStartDay);
            // The purge itself only runs through this confirm callback, which passes true.
            _modalService.ShowPurgePreview(preview, () => ExecutePurgeAsync(true));
        }
        catch (Exception ex)
        {
            SetStatus(FormatError(ex.Message), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only the retention years are saved here; the auto-purge flag is already persisted by its own
    /// setter. The admin check is inside the try, so refusal shows as a status message.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            PermissionChecker.RequireAdmin();
            using var connection = DatabaseManager.GetConnection();
            ConfigRepository.SetValue(
                connection,
                "purge_years_to_keep",
                YearsToKeep.ToString(System.Globalization.CultureInfo.InvariantCulture));

            SetStatus("Settings saved.", true);
        }
        catch (Exception ex)
        {
            SetStatus(FormatError(ex.Message), false);
        }
    }

    /// <summary>
    /// The order is: guards, snapshot, passphrase, encrypt, upload, delete the local snapshot,
    /// purge, upload the report, then record the date. An exception anywhere in the backup block
    /// reaches the outer catch before PurgeService is called, so no data is removed without an
    /// uploaded snapshot.
    /// </summary>
    public async Task ExecutePurgeAsync(bool confirmed)
    {
        if (!confirmed)
        {
            return;
        }

        PermissionChecker.RequireAdmin();
        if (IsDemoMode)
        {
            SetStatus(DemoModePurgeNotice, false);
            return;
        }

        if (_b2Config is null)
        {
            SetStatus(FormatError("Cloud backup is not configured. Configure B2 before purging data."), false);
            return;
        }

        IsBusy = true;
        ClearStatus();

        try
        {
            // Declared outside the inner try so the finally can delete whatever snapshot file was
            // created, even when a later step throws.
            string? snapshotPath = null;
            try
            {
                snapshotPath = SecureSnapshotPathProvider.CreateSnapshotPath("pantrydesk-pre-purge");
                await _b2BackupService.TakeSnapshotAsync(snapshotPath).ConfigureAwait(true);

                CloudBackupCoordinator.TryUnlockFromStore(_passphraseService, _passphraseStore);
                var passphrase = _passphraseService.GetPassphrase();
                if (string.IsNullOrEmpty(passphrase))
                {
                    SetStatus(FormatError("Backup passphrase is unavailable. Log in as Admin or ensure the stored passphrase is available."), false);
                    // This return passes through both finally blocks, so the snapshot file is
                    // deleted, IsBusy is cleared and the purge is skipped.
                    return;
                }

                // The awaits resume on the UI thread: IsBusy drives the commands' CanExecute and the
                // preview modal is hidden at the end, both of which only the UI thread may touch.
                var encryptedSnapshot = await _b2BackupService.EncryptFileAsync(snapshotPath, passphrase).ConfigureAwait(true);
                // Named from local time to the second.
                var snapshotBlobName = "pre-purge-" + DateTime.Now.ToString("yyyyMMddTHHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".enc";
                await _b2BackupService.UploadAsync(encryptedSnapshot, snapshotBlobName, _b2Config).ConfigureAwait(true);
            }
            finally
            {
                // Errors while deleting the local snapshot are swallowed, so they cannot replace
                // the backup's own exception or stop the purge after a successful upload.
                try
                {
                    if (snapshotPath is not null && System.IO.File.Exists(snapshotPath))
                    {
                        System.IO.File.Delete(snapshotPath);
                    }
                }
                catch
                {
                }
            }

            // A fresh connection is opened for the purge, and it is disposed before the report
            // upload starts.
            PurgeReport report;
            using (var connection = DatabaseManager.GetConnection())
            {
                DatabaseManager.OpenWithForeignKeys(connection);
                var reportingPeriodStartMonth = ReadConfigInt(connection, "reporting_period_start_month", 1);
                var reportingPeriodStartDay = ReadConfigInt(connection, "reporting_period_start_day", 1);
                report = PurgeService.ExecutePurgeAsAdmin(connection, YearsToKeep, reportingPeriodStartMonth, reportingPeriodStartDay);
            }

            var json = System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            var reportBytes = Encoding.UTF8.GetBytes(json);
            // Named from the local date only, so two purges on the same day produce the same blob
            // name.
            var reportBlobName = "purge-report-" + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".json";
            await _b2BackupService.UploadAsync(reportBytes, reportBlobName, _b2Config).ConfigureAwait(true);

            using (var connection = DatabaseManager.GetConnection())
            {
                // Written only after the report upload returns. If that upload throws, the rows
                // are already purged but last_purge_date keeps its old value and the error is
                // shown.
                ConfigRepository.SetValue(
                    connection,
                    "last_purge_date",
                    report.RunDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }

            LastPurgeDateDisplay = report.RunDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            SetStatus(
                $"Purge completed: {report.HouseholdsPurged} households, {report.ServiceEventsRemoved} service events, {report.MembersRemoved} members removed.",
                true);
            // The preview modal is hidden only on success; on any error it stays open with the
            // status message set.
            _modalService.HidePurgePreview();
        }
        catch (Exception ex)
        {
            SetStatus(FormatError(ex.Message), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads the config table directly. A missing key, a null value or a non-integer value returns
    /// defaultValue.
    /// </summary>
    private static int ReadConfigInt(SqliteConnection connection, string key, int defaultValue)
    {
        using var command = new SqliteCommand(@"
        SELECT value FROM config WHERE key = @key", connection);
        command.Parameters.AddWithValue("@key", key);
        var scalar = command.ExecuteScalar();
        if (scalar is not null && int.TryParse(scalar.ToString(), out var value))
        {
            return value;
        }

        return defaultValue;
    }

    private void SetStatus(string message, bool isSuccess)
    {
        StatusMessage = message;
        StatusIsSuccess = isSuccess;
    }

    private void ClearStatus()
    {
        // StatusIsSuccess is left unchanged; only the message is blanked.
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// Adds the "Error: " prefix at most once, so "Disk full" becomes "Error: Disk full" while
    /// "Error: Disk full" stays as it is. Blank text becomes a generic message.
    /// </summary>
    private static string FormatError(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "Error: An unexpected error occurred.";
        }

        return message.StartsWith("Error: ", StringComparison.Ordinal)
            ? message
            : "Error: " + message;
    }
}
