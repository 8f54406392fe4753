/*
 * Drives the admin Data & Backup screen: cloud and local backups, the cloud backup list, restores,
 * data export, and the cloud retention and interval settings. The constructor builds every command
 * and gates it on observables over IsBusy, IsDemoMode, unlock state and cloud reachability. Each
 * async command sets IsBusy on the UI thread, does its work with ConfigureAwait(false), and sends
 * status messages back through RunOnUiThreadAsync. A restore records pending state, confirms it in
 * a modal, saves a PendingRestoreRequest and then asks the app to shut down. A retention change
 * can be held behind a confirmation prompt until the admin accepts or cancels it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.Services;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

/// <summary>Admin Data &amp; Backup — cloud and local backups, restore, and data export.</summary>
public sealed class AdminDataBackupViewModel : ViewModelBase, IDisposable
{
    private readonly B2BackupService _b2BackupService;
    private readonly LocalUsbBackupService _localUsbBackupService;
    private readonly AdminBackupRestoreService _backupRestoreService;
    private readonly BackupPassphraseService _passphraseService;
    /// <summary>
    /// May be null. It is only passed on to CloudBackupModalRunner and CloudBackupOrchestrator.
    /// </summary>
    private readonly IBackupPassphraseStore? _passphraseStore;
    private readonly OverlayModalService _modalService;
    /// <summary>
    /// A null value means cloud backup is not configured. Every cloud path checks this field before
    /// it touches B2.
    /// </summary>
    private readonly B2BackupConfig? _b2Config;
    private readonly AppShellViewModel _shell;
    private readonly AppViewModel _app;

    private string _cloudBackupStatusMessage = string.Empty;
    private string _localBackupStatusMessage = string.Empty;
    private string _restoreStatusMessage = string.Empty;
    private string _exportStatusMessage = string.Empty;
    private bool _cloudBackupStatusIsSuccess;
    private bool _localBackupStatusIsSuccess;
    private bool _restoreStatusIsSuccess;
    private bool _exportStatusIsSuccess;
    private bool _isConfirmExportVisible;
    private BackupEntry? _selectedCloudBackup;
    private bool _isExportingCsv = true;
    private bool _isBusy;
    private string _exportFolderPath = string.Empty;
    /// <summary>
    /// Pending restore target. The restore commands set these two fields before the confirmation
    /// modal, BuildRestoreConfirmDetails and ExecuteRestoreAsync read them, and ClearPendingRestore
    /// resets them on every exit path.
    /// </summary>
    private string? _pendingLocalRestorePath;
    private bool _pendingRestoreIsCloud;
    /// <summary>
    /// These defaults stay in place on first run or when reading settings fails; otherwise the
    /// constructor and activation overwrite them from the stores.
    /// </summary>
    private int _cloudBackupRetentionCount = BackupRetentionSettings.DefaultRetentionCount;
    private int _localBackupRetentionCount = BackupRetentionSettings.DefaultRetentionCount;
    private string _cloudRetentionInterval = "Daily";
    private string _backupIntervalText = CloudBackupSettings.DefaultBackupIntervalMinutes.ToString(CultureInfo.InvariantCulture);
    private bool _automaticCloudBackupEnabled = true;
    private bool _isConfirmRetentionChangeVisible;
    private string _retentionChangePrompt = string.Empty;
    /// <summary>
    /// Holds the retention change that is waiting for the admin's answer while the retention
    /// confirmation prompt is visible.
    /// </summary>
    private BackupRetentionInterval _pendingRetentionInterval;
    private int _pendingRetentionCount = 10;
    /// <summary>
    /// Only SetCloudBackupUnreachable changes this flag, and only LoadCloudBackupsAsync calls it.
    /// Setting it to true makes the cloud action gates false.
    /// </summary>
    private bool _isCloudBackupUnreachable;

    public AdminDataBackupViewModel(
        B2BackupService b2BackupService,
        LocalUsbBackupService localUsbBackupService,
        AdminBackupRestoreService backupRestoreService,
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore? passphraseStore,
        OverlayModalService modalService,
        B2BackupConfig? b2Config,
        AppShellViewModel shell,
        AppViewModel app)
    {
        // Every dependency except the passphrase store and the B2 config is required and throws
        // ArgumentNullException when null.
        _b2BackupService = b2BackupService ?? throw new ArgumentNullException(nameof(b2BackupService));
        _localUsbBackupService = localUsbBackupService ?? throw new ArgumentNullException(nameof(localUsbBackupService));
        _backupRestoreService = backupRestoreService ?? throw new ArgumentNullException(nameof(backupRestoreService));
        _passphraseService = passphraseService ?? throw new ArgumentNullException(nameof(passphraseService));
        _passphraseStore = passphraseStore;
        _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));
        _b2Config = b2Config;
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _app = app ?? throw new ArgumentNullException(nameof(app));

        // Settings are read into the backing fields, not through the property setters. Going
        // through the setters would persist the values again and start a retention reconcile.
        // Skipped on first run, when the database may not exist yet.
        if (!AppFirstRunDetector.IsFirstRun(DatabaseManager.GetDatabasePath()))
        {
            try
            {
                _cloudBackupRetentionCount = BackupRetentionSettings.GetCloudRetentionCount();
                _localBackupRetentionCount = BackupRetentionSettings.GetLocalRetentionCount();
                _backupIntervalText = CloudBackupSettings.GetBackupIntervalMinutes().ToString(CultureInfo.InvariantCulture);
                _cloudRetentionInterval = CloudBackupSettings.GetRetentionInterval().ToString();
                var localState = MachineLocalState.Load();
                _automaticCloudBackupEnabled = localState.AutomaticCloudBackupEnabled;
            }
            catch
            {
                // Non-fatal — keep defaults until session is ready.
            }
        }

        CloudBackups = new ObservableCollection<BackupEntry>();
        // Keeps HasCloudBackups in step with the list. Dispose removes this handler.
        CloudBackups.CollectionChanged += OnCloudBackupsCollectionChanged;

        // WhenAnyValue re-evaluates only when these properties raise change notifications.
        // Computed properties such as IsDemoMode and IsUnlocked update only when
        // NotifyCloudBackupAvailabilityChanged or NotifyPassphraseStateChanged raise them.
        var isNotBusy = this.WhenAnyValue(
            x => x.IsBusy,
            x => x.IsDemoMode,
            (busy, demo) => !busy && !demo);

        // Backup Now needs an unlocked passphrase, a configured and reachable cloud, no running
        // operation, and Demo Mode off.
        var isCloudActionReady = this.WhenAnyValue(
            x => x.IsUnlocked,
            x => x.IsCloudBackupOperational,
            x => x.IsBusy,
            x => x.IsDemoMode,
            (unlocked, cloudReady, busy, demo) => unlocked && cloudReady && !busy && !demo);

        // Demo Mode is covered through IsCloudBackupUnavailable, which includes it. An unlocked
        // passphrase is not required to restore.
        var canRestoreFromCloud = this.WhenAnyValue(
            x => x.SelectedCloudBackup,
            x => x.IsBusy,
            x => x.IsCloudBackupUnavailable,
            (selected, busy, cloudUnavailable) => selected != null && !busy && !cloudUnavailable);

        // Local restores are blocked during Demo Mode or while busy, but do not depend on the
        // cloud.
        var canRestoreFromLocal = this.WhenAnyValue(
            x => x.IsBusy,
            x => x.IsDemoMode,
            (busy, demo) => !busy && !demo);

        // Export is disabled while the overwrite confirmation is showing, so a second export
        // cannot start around the prompt.
        var canExportData = this.WhenAnyValue(
            x => x.ExportFolderPath,
            x => x.IsBusy,
            x => x.IsConfirmExportVisible,
            (folder, busy, confirmVisible) =>
                !string.IsNullOrWhiteSpace(folder) && !busy && !confirmVisible);

        BackupNowCommand = ReactiveCommand.CreateFromTask(
            RunBackupNowAsync,
            isCloudActionReady);

        SaveLocalBackupCommand = ReactiveCommand.CreateFromTask(
            SaveLocalBackupAsync,
            isNotBusy);

        LoadCloudBackupsCommand = ReactiveCommand.CreateFromTask(
            LoadCloudBackupsAsync,
            isNotBusy);

        RestoreFromCloudCommand = ReactiveCommand.CreateFromTask(
            RestoreFromCloudAsync,
            canRestoreFromCloud);

        RestoreFromLocalCommand = ReactiveCommand.CreateFromTask(
            RestoreFromLocalAsync,
            canRestoreFromLocal);

        BrowseExportFolderCommand = ReactiveCommand.CreateFromTask(
            BrowseExportFolderAsync,
            isNotBusy);

        ExportDataCommand = ReactiveCommand.CreateFromTask(
            ExportDataAsync,
            canExportData);

        ConfirmExportCommand = ReactiveCommand.CreateFromTask(
            ConfirmExportAsync,
            isNotBusy);

        CancelExportCommand = ReactiveCommand.Create(CancelExport, isNotBusy);

        ConfirmRetentionChangeCommand = ReactiveCommand.CreateFromTask(
            ConfirmRetentionChangeAsync,
            isNotBusy);

        CancelRetentionChangeCommand = ReactiveCommand.Create(CancelRetentionChange, isNotBusy);

        // The view answers these interactions with a picked path. The commands take the first
        // reply and treat null or whitespace as a cancelled pick.
        SaveLocalBackupPicker = new Interaction<Unit, string?>();
        OpenLocalBackupPicker = new Interaction<Unit, string?>();
        ExportFolderPicker = new Interaction<Unit, string?>();

        // On each activation the settings are re-read through the property setters. When the
        // interval field already matches the store, the retention setters take
        // TryApplyRetentionSettingsAsync's no-change branch, and the other setters write back the
        // same value.
        this.WhenActivated(disposables =>
        {
            if (!AppFirstRunDetector.IsFirstRun(DatabaseManager.GetDatabasePath()))
            {
                try
                {
                    CloudBackupRetentionCount = BackupRetentionSettings.GetCloudRetentionCount();
                    LocalBackupRetentionCount = BackupRetentionSettings.GetLocalRetentionCount();
                    BackupIntervalText = CloudBackupSettings.GetBackupIntervalMinutes().ToString(
                        CultureInfo.InvariantCulture);
                    CloudRetentionInterval = CloudBackupSettings.GetRetentionInterval().ToString();
                    var localState = MachineLocalState.Load();
                    AutomaticCloudBackupEnabled = localState.AutomaticCloudBackupEnabled;
                }
                catch
                {
                    // Non-fatal — keep defaults until session is ready.
                }
            }

            if (IsCloudConfigured)
            {
                // Loads the cloud list on activation. The subscription is disposed when the view
                // deactivates.
                disposables.Add(LoadCloudBackupsCommand.Execute().Subscribe());
            }
        });
    }

    public AppShellViewModel Shell => _shell;

    /// <summary>
    /// Read from AppConfig on every access. Bindings only see a change when
    /// NotifyCloudBackupAvailabilityChanged raises this property.
    /// </summary>
    public bool IsDemoMode => AppConfig.IsDemoMode;

    public string DemoModeBackupNotice => "Backups are unavailable in Demo Mode.";

    /// <summary>
    /// Configured means Demo Mode is off and a B2 config exists; reachability is tracked separately
    /// by IsCloudBackupOperational.
    /// </summary>
    public bool IsCloudConfigured => !IsDemoMode && _b2Config != null;

    /// <summary>
    /// True when cloud backup cannot be used right now: Demo Mode, B2 not configured, or cloud unreachable.
    /// </summary>
    public bool IsCloudBackupUnavailable => IsDemoMode || _b2Config == null || _isCloudBackupUnreachable;

    public bool IsCloudBackupOperational => IsCloudConfigured && !_isCloudBackupUnreachable;

    /// <summary>True when cloud availability should be shown in the Cloud Backup status area.</summary>
    public bool ShowCloudBackupUnavailableStatus => IsCloudBackupUnavailable;

    /// <summary>
    /// The checks run in the same order as IsCloudBackupUnavailable (Demo Mode, missing config,
    /// unreachable), so the message matches the first reason that applies. The final line is the
    /// fallback when none applies.
    /// </summary>
    public string CloudBackupUnavailableMessage
    {
        get
        {
            if (IsDemoMode)
            {
                return "Cloud backup is unavailable.";
            }

            if (_b2Config == null)
            {
                return "Cloud backup is not set up.";
            }

            if (_isCloudBackupUnreachable)
            {
                return "Cloud backup is unavailable — check your connection.";
            }

            return "Cloud backup is unavailable.";
        }
    }

    /// <summary>
    /// Computed from the passphrase service. The cloud gate only re-evaluates after
    /// NotifyPassphraseStateChanged raises it.
    /// </summary>
    public bool IsUnlocked => _passphraseService.IsUnlocked;

    public void NotifyPassphraseStateChanged() => this.RaisePropertyChanged(nameof(IsUnlocked));

    /// <summary>
    /// The setter never writes the field itself. It starts TryApplyRetentionSettingsAsync and
    /// discards the task, so the field can change later or stay as it is while a confirmation
    /// prompt is open. For example, with the store at 10, setting 5 previews a reconcile, and if
    /// fewer backups would remain the field keeps 10 until the admin confirms.
    /// </summary>
    public int CloudBackupRetentionCount
    {
        get => _cloudBackupRetentionCount;
        set
        {
            _ = TryApplyRetentionSettingsAsync(
                CloudBackupSettings.ParseRetentionInterval(CloudRetentionInterval),
                value);
        }
    }

    /// <summary>
    /// Works like CloudBackupRetentionCount: the string is parsed into an interval and sent, with
    /// the current count, through TryApplyRetentionSettingsAsync.
    /// </summary>
    public string CloudRetentionInterval
    {
        get => _cloudRetentionInterval;
        set
        {
            _ = TryApplyRetentionSettingsAsync(
                CloudBackupSettings.ParseRetentionInterval(value),
                CloudBackupRetentionCount);
        }
    }

    public string BackupIntervalText
    {
        get => _backupIntervalText;
        set
        {
            // The raw text is kept even when invalid, so the box shows what was typed. Only text
            // that parses is saved, and a failed save leaves the text in place.
            this.RaiseAndSetIfChanged(ref _backupIntervalText, value);
            RefreshIntervalValidation();

            if (CloudBackupSettings.TryParseBackupIntervalMinutes(_backupIntervalText, out int minutes))
            {
                try
                {
                    CloudBackupSettings.SetBackupIntervalMinutes(minutes);
                }
                catch
                {
                    // Non-fatal.
                }
            }
        }
    }

    public bool BackupIntervalShowsValid => CloudBackupSettings.IsValidBackupIntervalText(_backupIntervalText);

    public bool BackupIntervalShowsInvalid => !BackupIntervalShowsValid;

    public bool AutomaticCloudBackupEnabled
    {
        get => _automaticCloudBackupEnabled;
        set
        {
            // The UI value changes even if saving to MachineLocalState throws.
            this.RaiseAndSetIfChanged(ref _automaticCloudBackupEnabled, value);
            try
            {
                MachineLocalState.SetAutomaticCloudBackupEnabled(value);
            }
            catch
            {
                // Non-fatal.
            }
        }
    }

    public bool IsConfirmRetentionChangeVisible
    {
        get => _isConfirmRetentionChangeVisible;
        private set => this.RaiseAndSetIfChanged(ref _isConfirmRetentionChangeVisible, value);
    }

    public string RetentionChangePrompt
    {
        get => _retentionChangePrompt;
        private set => this.RaiseAndSetIfChanged(ref _retentionChangePrompt, value);
    }

    public int LocalBackupRetentionCount
    {
        get => _localBackupRetentionCount;
        set
        {
            // Clamped before storing, so the bound control shows the clamped value and the store
            // never gets an out-of-range count.
            int clamped = BackupRetentionSettings.Clamp(value);
            this.RaiseAndSetIfChanged(ref _localBackupRetentionCount, clamped);
            try
            {
                BackupRetentionSettings.SetLocalRetentionCount(_localBackupRetentionCount);
            }
            catch
            {
                // Non-fatal.
            }
        }
    }

    public string CloudBackupStatusMessage
    {
        get => _cloudBackupStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _cloudBackupStatusMessage, value);
    }

    public bool CloudBackupStatusIsSuccess
    {
        get => _cloudBackupStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _cloudBackupStatusIsSuccess, value);
    }

    public string LocalBackupStatusMessage
    {
        get => _localBackupStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _localBackupStatusMessage, value);
    }

    public bool LocalBackupStatusIsSuccess
    {
        get => _localBackupStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _localBackupStatusIsSuccess, value);
    }

    public string RestoreStatusMessage
    {
        get => _restoreStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _restoreStatusMessage, value);
    }

    public bool RestoreStatusIsSuccess
    {
        get => _restoreStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _restoreStatusIsSuccess, value);
    }

    public string ExportStatusMessage
    {
        get => _exportStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _exportStatusMessage, value);
    }

    public bool ExportStatusIsSuccess
    {
        get => _exportStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _exportStatusIsSuccess, value);
    }

    public bool IsConfirmExportVisible
    {
        get => _isConfirmExportVisible;
        private set => this.RaiseAndSetIfChanged(ref _isConfirmExportVisible, value);
    }

    /// <summary>
    /// The list is refilled in place (Clear then Add), so bindings keep the same collection
    /// instance.
    /// </summary>
    public ObservableCollection<BackupEntry> CloudBackups { get; }

    public bool HasCloudBackups => CloudBackups.Count > 0;

    public BackupEntry? SelectedCloudBackup
    {
        get => _selectedCloudBackup;
        set => this.RaiseAndSetIfChanged(ref _selectedCloudBackup, value);
    }

    public bool IsExportingCsv
    {
        get => _isExportingCsv;
        set
        {
            // The CSV and JSON flags are two views of one field. Raising IsExportingJson here
            // keeps both radio buttons in sync whichever one changes.
            this.RaiseAndSetIfChanged(ref _isExportingCsv, value);
            this.RaisePropertyChanged(nameof(IsExportingJson));
        }
    }

    public bool IsExportingJson
    {
        get => !IsExportingCsv;
        set => IsExportingCsv = !value;
    }

    public string ExportFolderPath
    {
        get => _exportFolderPath;
        private set => this.RaiseAndSetIfChanged(ref _exportFolderPath, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public ReactiveCommand<Unit, Unit> ConfirmRetentionChangeCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelRetentionChangeCommand { get; }

    public ReactiveCommand<Unit, Unit> BackupNowCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveLocalBackupCommand { get; }

    public ReactiveCommand<Unit, Unit> LoadCloudBackupsCommand { get; }

    public ReactiveCommand<Unit, Unit> RestoreFromCloudCommand { get; }

    public ReactiveCommand<Unit, Unit> RestoreFromLocalCommand { get; }

    public ReactiveCommand<Unit, Unit> BrowseExportFolderCommand { get; }

    public ReactiveCommand<Unit, Unit> ExportDataCommand { get; }

    public ReactiveCommand<Unit, Unit> ConfirmExportCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelExportCommand { get; }

    public Interaction<Unit, string?> SaveLocalBackupPicker { get; }

    public Interaction<Unit, string?> OpenLocalBackupPicker { get; }

    public Interaction<Unit, string?> ExportFolderPicker { get; }

    /// <summary>Reloads the cloud backup list.</summary>
    public Task RefreshAsync() => LoadCloudBackupsAsync();

    /// <summary>Called when session lock state changes — keeps cloud affordances in sync.</summary>
    public void NotifySessionStateChanged() => NotifyCloudBackupAvailabilityChanged();

    /// <summary>
    /// Every property raised here is derived from IsDemoMode, _b2Config or
    /// _isCloudBackupUnreachable. They are raised together so the command gates and status area
    /// re-evaluate at once.
    /// </summary>
    private void NotifyCloudBackupAvailabilityChanged()
    {
        this.RaisePropertyChanged(nameof(IsDemoMode));
        this.RaisePropertyChanged(nameof(IsCloudConfigured));
        this.RaisePropertyChanged(nameof(IsCloudBackupUnavailable));
        this.RaisePropertyChanged(nameof(IsCloudBackupOperational));
        this.RaisePropertyChanged(nameof(ShowCloudBackupUnavailableStatus));
        this.RaisePropertyChanged(nameof(CloudBackupUnavailableMessage));
    }

    private void SetCloudBackupUnreachable(bool unreachable)
    {
        // Returns early when the flag is unchanged, so repeated successful loads raise no
        // notifications.
        if (_isCloudBackupUnreachable == unreachable)
        {
            return;
        }

        _isCloudBackupUnreachable = unreachable;
        NotifyCloudBackupAvailabilityChanged();
    }

    public void Dispose() => CloudBackups.CollectionChanged -= OnCloudBackupsCollectionChanged;

    private void OnCloudBackupsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        this.RaisePropertyChanged(nameof(HasCloudBackups));

    /// <summary>
    /// Until the first await, this runs on the thread that executed the command, so the early
    /// status writes go straight to the properties. Later writes go through RunOnUiThreadAsync
    /// because ConfigureAwait(false) may resume elsewhere.
    /// </summary>
    private async Task RunBackupNowAsync()
    {
        PermissionChecker.RequireAdmin();

        if (IsDemoMode)
        {
            SetCloudBackupStatus(DemoModeBackupNotice, false);
            return;
        }

        var passphrase = _passphraseService.GetPassphrase();
        // A backup needs both a passphrase from the unlocked session and a B2 config.
        if (string.IsNullOrEmpty(passphrase) || _b2Config == null)
        {
            SetCloudBackupStatus(
                FormatError("Cloud backup is not available. Log in as Admin and configure B2."),
                false);
            return;
        }

        await RunOnUiThreadAsync(() =>
        {
            IsBusy = true;
            ClearCloudBackupStatus();
        });

        try
        {
            var runner = new CloudBackupModalRunner(
                _modalService,
                _passphraseService,
                _passphraseStore,
                _b2Config);

            // The runner shows the backup modal and reports Success, Skipped, Canceled or a
            // failure with an optional user message.
            var outcome = await runner.RunVisibleBackupAsync(CloudBackupTrigger.Manual).ConfigureAwait(false);

            if (outcome.IsSuccess)
            {
                await _shell.RefreshBackupStatusAsync(_b2Config).ConfigureAwait(false);

                try
                {
                    // A list refresh failure is shown in the restore status and does not turn the
                    // completed backup into a failure.
                    await ReloadCloudBackupsListAsync().ConfigureAwait(false);
                }
                catch (Exception listEx)
                {
                    await SetRestoreStatusOnUiThreadAsync(
                        FormatError("Could not list cloud backups: " + listEx.Message),
                        isSuccess: false);
                }

                // Skipped still counts as success, with a message saying nothing new was uploaded.
                string message = outcome.Result == CloudBackupRunResult.Skipped
                    ? "Cloud backup is already up to date."
                    : "Cloud backup completed.";
                await RunOnUiThreadAsync(() => SetCloudBackupStatus(message, true));
            }
            else if (outcome.Result != CloudBackupRunResult.Canceled)
            {
                string failureMessage = !string.IsNullOrWhiteSpace(outcome.UserMessage)
                    ? outcome.UserMessage
                    : "Cloud backup failed.";
                await RunOnUiThreadAsync(() => SetCloudBackupStatus(FormatError(failureMessage), false));
            }
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() => SetCloudBackupStatus(FormatError(ex.Message), false));
        }
        finally
        {
            // Runs on every path, including exceptions, so the commands always become enabled
            // again.
            await RunOnUiThreadAsync(() => IsBusy = false);
        }
    }

    private async Task SaveLocalBackupAsync()
    {
        PermissionChecker.RequireAdmin();

        if (IsDemoMode)
        {
            SetLocalBackupStatus(DemoModeBackupNotice, false);
            return;
        }

        var passphrase = _passphraseService.GetPassphrase();
        if (string.IsNullOrEmpty(passphrase))
        {
            SetLocalBackupStatus(
                FormatError("Log in as Admin to enable encrypted local backups."),
                false);
            return;
        }

        // The save dialog opens only after the Demo Mode and passphrase checks, so no picker
        // appears when a backup cannot be made.
        var destinationPath = await Observable.FirstAsync(SaveLocalBackupPicker.Handle(Unit.Default));

        // A cancelled picker returns quietly and leaves the status unchanged.
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return;
        }

        await RunOnUiThreadAsync(() =>
        {
            IsBusy = true;
            ClearLocalBackupStatus();
        });

        try
        {
            BackupResult result = await _localUsbBackupService
                .SaveBackupAsync(destinationPath, passphrase)
                .ConfigureAwait(false);

            if (result.Success)
            {
                string fileName = System.IO.Path.GetFileName(destinationPath);
                // Formatted with the invariant culture, so the saved-backup message uses the same
                // date layout on every system locale.
                string ts = result.Timestamp.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                await RunOnUiThreadAsync(() =>
                {
                    // Updates the shell's last local backup time together with the status, on the
                    // UI thread.
                    _shell.SetLastLocalBackupTime(result.Timestamp.LocalDateTime);
                    SetLocalBackupStatus($"Backup saved ({fileName} — {ts}).", true);
                });
            }
            else
            {
                await RunOnUiThreadAsync(() => SetLocalBackupStatus(
                    FormatError(result.ErrorMessage ?? "Local backup failed."),
                    false));
            }
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() => SetLocalBackupStatus(FormatError(ex.Message), false));
        }
        finally
        {
            await RunOnUiThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Returns with no change when cloud is not configured. Listing errors are not caught here, so
    /// each caller chooses where to report them. The collection changes on the UI thread because
    /// its change events reach bound controls.
    /// </summary>
    private async Task ReloadCloudBackupsListAsync()
    {
        if (_b2Config == null)
        {
            return;
        }

        var entries = await _backupRestoreService.ListB2BackupsAsync(_b2Config).ConfigureAwait(false);

        await RunOnUiThreadAsync(() =>
        {
            CloudBackups.Clear();
            foreach (BackupEntry entry in entries)
            {
                CloudBackups.Add(entry);
            }
        });
    }

    /// <summary>
    /// Unlike RunBackupNowAsync, this does not report Demo Mode or a missing config; it simply does
    /// nothing.
    /// </summary>
    private async Task LoadCloudBackupsAsync()
    {
        PermissionChecker.RequireAdmin();

        if (IsDemoMode || _b2Config == null)
        {
            return;
        }

        await RunOnUiThreadAsync(() => IsBusy = true);

        try
        {
            await ReloadCloudBackupsListAsync().ConfigureAwait(false);
            // This runs off the UI thread after ConfigureAwait(false), so the property changes
            // raised by SetCloudBackupUnreachable are marshalled to the UI thread.
            await RunOnUiThreadAsync(() => SetCloudBackupUnreachable(false));
        }
        catch (Exception ex)
        {
            // A failed list marks the cloud unreachable, empties the list and clears the
            // selection, so no stale entry can be restored.
            await RunOnUiThreadAsync(() => SetCloudBackupUnreachable(true));
            await RunOnUiThreadAsync(() =>
            {
                CloudBackups.Clear();
                SelectedCloudBackup = null;
            });
            await SetRestoreStatusOnUiThreadAsync(
                FormatError("Could not list cloud backups: " + ex.Message),
                isSuccess: false);
        }
        finally
        {
            await RunOnUiThreadAsync(() => IsBusy = false);
        }
    }

    private async Task RestoreFromCloudAsync()
    {
        PermissionChecker.RequireAdmin();

        if (SelectedCloudBackup == null)
        {
            SetRestoreStatus(FormatError("Select a cloud backup to restore."), false);
            return;
        }

        // Pending state is set before the prompt because BuildRestoreConfirmDetails reads it to
        // fill in the modal.
        _pendingRestoreIsCloud = true;
        _pendingLocalRestorePath = null;

        if (!await PromptRestoreConfirmAsync())
        {
            ClearPendingRestore();
            return;
        }

        await ExecuteRestoreAsync();
    }

    private async Task RestoreFromLocalAsync()
    {
        PermissionChecker.RequireAdmin();

        // A cancelled or blank pick ends the command before any pending state is touched.
        var sourcePath = await Observable.FirstAsync(OpenLocalBackupPicker.Handle(Unit.Default));

        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        _pendingRestoreIsCloud = false;
        _pendingLocalRestorePath = sourcePath;

        if (!await PromptRestoreConfirmAsync())
        {
            ClearPendingRestore();
            return;
        }

        await ExecuteRestoreAsync();
    }

    /// <summary>
    /// Shows the shared restore warning modal and waits until the admin
    /// clicks Restore or Cancel. Returns true if the admin confirms.
    /// </summary>
    private async Task<bool> PromptRestoreConfirmAsync()
    {
        (string backupName, string backupTime) = BuildRestoreConfirmDetails();

        // The modal shows the name and time of the backup that would be restored.
        var vm = new RestoreConfirmModalViewModel(backupName, backupTime);

        try
        {
            // The Func<Task<T>> overload of InvokeAsync runs the wait on the UI thread and
            // completes with the admin's choice.
            RestoreConfirmModalChoice choice = await Dispatcher.UIThread.InvokeAsync(
                () => _modalService.WaitForRestoreConfirmChoiceAsync(vm));

            return choice == RestoreConfirmModalChoice.Confirm;
        }
        finally
        {
            // The modal is hidden even when waiting throws, so it never stays on screen.
            await Dispatcher.UIThread.InvokeAsync(() => _modalService.HideRestoreConfirm());
        }
    }

    /// <summary>
    /// For a cloud restore it shows the entry's file name and local time, formatted with the
    /// current culture. For a local file the helper provides the timestamp and may mark it as a
    /// fallback. If neither applies, placeholder text is used.
    /// </summary>
    private (string backupName, string backupTime) BuildRestoreConfirmDetails()
    {
        if (_pendingRestoreIsCloud && SelectedCloudBackup != null)
        {
            string ts = SelectedCloudBackup.Timestamp.LocalDateTime
                .ToString("yyyy-MM-dd HH:mm:ss");
            return (SelectedCloudBackup.FileName, ts);
        }

        if (!string.IsNullOrEmpty(_pendingLocalRestorePath))
        {
            string name = System.IO.Path.GetFileName(_pendingLocalRestorePath);
            if (LocalBackupTimestampHelper.TryGetTimestamp(_pendingLocalRestorePath, out DateTime ts, out bool isFallback))
            {
                string formatted = LocalBackupTimestampHelper.FormatDisplayTimestamp(ts, isFallback);
                return (name, formatted);
            }

            return (name, "unknown time");
        }

        return ("selected backup", "unknown time");
    }

    private void ClearPendingRestore()
    {
        _pendingLocalRestorePath = null;
        _pendingRestoreIsCloud = false;
    }

    /// <summary>
    /// Nothing is restored in this process. Each branch saves a PendingRestoreRequest and then asks
    /// the app to shut down; if any check or the save fails, it reports the error, clears the
    /// pending state and keeps running.
    /// </summary>
    private async Task ExecuteRestoreAsync()
    {
        PermissionChecker.RequireAdmin();

        PendingRestoreRequest restoreRequest;

        if (_pendingRestoreIsCloud)
        {
            // Checked again because the selection can change while the confirmation modal is open.
            if (SelectedCloudBackup == null)
            {
                await SetRestoreStatusOnUiThreadAsync(
                    FormatError("No cloud backup selected."), isSuccess: false);
                await RunOnUiThreadAsync(ClearPendingRestore);
                return;
            }

            if (_b2Config == null)
            {
                await SetRestoreStatusOnUiThreadAsync(
                    FormatError("Cloud backup is not configured on this machine."), isSuccess: false);
                await RunOnUiThreadAsync(ClearPendingRestore);
                return;
            }

            await RunOnUiThreadAsync(() => IsBusy = true);
            await SetRestoreStatusOnUiThreadAsync("Downloading backup from cloud…", isSuccess: true);

            try
            {
                // Downloads and stages the selected backup. Each progress value is written to the
                // restore status, for example "Downloading backup from cloud… 40%".
                var preRestart = await CloudRestorePreRestartStaging.PrepareCloudColdRestoreAsync(
                    SelectedCloudBackup,
                    _b2Config,
                    progress => SetRestoreStatusOnUiThreadAsync(
                        $"Downloading backup from cloud… {progress}%",
                        isSuccess: true)).ConfigureAwait(false);

                PendingRestoreRequest.Save(preRestart);
            }
            catch (Exception ex)
            {
                await SetRestoreStatusOnUiThreadAsync(FormatError(ex.Message), isSuccess: false);
                await RunOnUiThreadAsync(ClearPendingRestore);
                return;
            }
            finally
            {
                // IsBusy is cleared before the success path continues, and also after a failure,
                // because this finally runs before the return in the catch.
                await RunOnUiThreadAsync(() => IsBusy = false);
            }

            await RunOnUiThreadAsync(ClearPendingRestore);
            // Shutdown is requested only after the staged request has been saved.
            _app.RequestApplicationShutdown();
            return;
        }

        if (!string.IsNullOrEmpty(_pendingLocalRestorePath))
        {
            // A local restore builds its request straight from the picked file, with no download
            // or busy state.
            restoreRequest = PendingRestoreRequestFactory.FromLocalFile(_pendingLocalRestorePath);
        }
        else
        {
            await SetRestoreStatusOnUiThreadAsync(
                FormatError("Nothing selected to restore."), isSuccess: false);
            await RunOnUiThreadAsync(ClearPendingRestore);
            return;
        }

        try
        {
            PendingRestoreRequest.Save(restoreRequest);
        }
        catch (Exception ex)
        {
            await SetRestoreStatusOnUiThreadAsync(FormatError(ex.Message), isSuccess: false);
            await RunOnUiThreadAsync(ClearPendingRestore);
            return;
        }

        await RunOnUiThreadAsync(ClearPendingRestore);
        _app.RequestApplicationShutdown();
    }

    private async Task BrowseExportFolderAsync()
    {
        // A cancelled pick keeps the previously chosen folder.
        var path = await Observable.FirstAsync(ExportFolderPicker.Handle(Unit.Default));

        if (!string.IsNullOrWhiteSpace(path))
        {
            ExportFolderPath = path;
        }
    }

    private async Task ExportDataAsync()
    {
        // If the export would overwrite existing files, the confirmation is shown and nothing is
        // written. ConfirmExportAsync then hides it and runs the export.
        if (ExportWouldOverwrite())
        {
            IsConfirmExportVisible = true;
            return;
        }

        await RunExportAsync().ConfigureAwait(false);
    }

    private async Task ConfirmExportAsync()
    {
        IsConfirmExportVisible = false;
        await RunExportAsync().ConfigureAwait(false);
    }

    private void CancelExport()
    {
        IsConfirmExportVisible = false;
    }

    /// <summary>
    /// The check uses today's export base name. For CSV, any file in the folder that starts with
    /// the base name and ends in .csv counts; for JSON, only the single exact file counts. A
    /// missing folder returns false, because RunExportAsync creates it.
    /// </summary>
    private bool ExportWouldOverwrite()
    {
        string folder = ExportFolderPath.Trim();
        if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
        {
            return false;
        }

        string baseName = BuildExportBaseName(DateTime.Now);

        if (IsExportingCsv)
        {
            return System.IO.Directory.GetFiles(folder, baseName + "*.csv").Length > 0;
        }

        string jsonPath = System.IO.Path.Combine(folder, baseName + ".json");
        return System.IO.File.Exists(jsonPath);
    }

    private async Task RunExportAsync()
    {
        PermissionChecker.RequireAdmin();

        // The path is trimmed the same way as in ExportWouldOverwrite, so both look at the same
        // folder.
        string folder = ExportFolderPath.Trim();
        if (string.IsNullOrEmpty(folder))
        {
            SetExportStatus(FormatError("Choose an output location first."), false);
            return;
        }

        await RunOnUiThreadAsync(() =>
        {
            IsBusy = true;
            ClearExportStatus();
        });

        try
        {
            DateTime timestamp = DateTime.Now;
            string exportBaseName = BuildExportBaseName(timestamp);
            // The label is taken before the background work, so the success message names the
            // format that was chosen when the export started.
            string formatLabel = IsExportingCsv ? "CSV" : "JSON";

            // Creating the folder and writing the export run on a thread pool thread, which keeps
            // the UI responsive during large exports.
            await Task.Run(() =>
            {
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }

                if (IsExportingCsv)
                {
                    ExportService.ExportToCsv(folder, exportBaseName);
                }
                else
                {
                    string jsonPath = System.IO.Path.Combine(folder, exportBaseName + ".json");
                    ExportService.ExportToJson(jsonPath);
                }
            }).ConfigureAwait(false);

            await RunOnUiThreadAsync(() => SetExportStatus(
                $"Export completed ({formatLabel}) to {folder}.",
                true));
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() => SetExportStatus(FormatError("Export failed: " + ex.Message), false));
        }
        finally
        {
            await RunOnUiThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Names carry only the day. Two exports on the same day share a name, which is why
    /// ExportWouldOverwrite asks before writing.
    /// </summary>
    private static string BuildExportBaseName(DateTime timestamp) =>
        "pantrydesk-export-" + timestamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private void SetCloudBackupStatus(string message, bool isSuccess)
    {
        CloudBackupStatusMessage = message;
        CloudBackupStatusIsSuccess = isSuccess;
    }

    private void ClearCloudBackupStatus()
    {
        CloudBackupStatusMessage = string.Empty;
    }

    private void SetLocalBackupStatus(string message, bool isSuccess)
    {
        LocalBackupStatusMessage = message;
        LocalBackupStatusIsSuccess = isSuccess;
    }

    private void ClearLocalBackupStatus()
    {
        LocalBackupStatusMessage = string.Empty;
    }

    private void SetRestoreStatus(string message, bool isSuccess)
    {
        RestoreStatusMessage = message;
        RestoreStatusIsSuccess = isSuccess;
    }

    /// <summary>
    /// Lets background code set the restore status without touching bound properties off the UI
    /// thread.
    /// </summary>
    private Task SetRestoreStatusOnUiThreadAsync(string message, bool isSuccess)
    {
        return RunOnUiThreadAsync(() => SetRestoreStatus(message, isSuccess));
    }

    private void ClearRestoreStatus()
    {
        RestoreStatusMessage = string.Empty;
    }

    /// <summary>
    /// Every status, busy-flag and collection update after a ConfigureAwait(false) goes through
    /// here.
    /// </summary>
    private static async Task RunOnUiThreadAsync(Action action)
    {
        await Dispatcher.UIThread.InvokeAsync(action);
    }

    private void SetExportStatus(string message, bool isSuccess)
    {
        ExportStatusMessage = message;
        ExportStatusIsSuccess = isSuccess;
    }

    private void ClearExportStatus()
    {
        ExportStatusMessage = string.Empty;
    }

    /// <summary>
    /// The request is compared with the stored settings, not with the fields. When nothing changes,
    /// only the fields are synced. Otherwise, with B2 configured, a reconcile is previewed: if
    /// fewer backups would remain (for example 14 down to about 10) the change is parked behind the
    /// confirmation prompt, and if not it is applied at once. Without B2 it is applied with no
    /// preview.
    /// </summary>
    private async Task TryApplyRetentionSettingsAsync(
        BackupRetentionInterval interval,
        int count)
    {
        int clamped = BackupRetentionSettings.Clamp(count);
        BackupRetentionInterval currentInterval = CloudBackupSettings.GetRetentionInterval();
        int currentCount = BackupRetentionSettings.GetCloudRetentionCount();

        if (interval == currentInterval && clamped == currentCount)
        {
            // Brings the fields back to the stored values, for example when a count outside the
            // range clamps to the value already stored.
            this.RaiseAndSetIfChanged(ref _cloudBackupRetentionCount, clamped, nameof(CloudBackupRetentionCount));
            this.RaiseAndSetIfChanged(ref _cloudRetentionInterval, interval.ToString(), nameof(CloudRetentionInterval));
            return;
        }

        if (_b2Config != null)
        {
            var retentionService = new B2RetentionService();
            // ConfigureAwait(true) resumes on the UI thread, since the prompt below and the apply
            // after it set bound properties.
            (int before, int after) = await retentionService
                .PreviewReconcileAsync(_b2Config, interval, clamped)
                .ConfigureAwait(true);

            if (after < before)
            {
                _pendingRetentionInterval = interval;
                _pendingRetentionCount = clamped;
                RetentionChangePrompt =
                    $"This will reduce stored cloud backups from {before} to about {after}. Continue?";
                IsConfirmRetentionChangeVisible = true;
                return;
            }
        }

        await ApplyRetentionSettingsAsync(interval, clamped).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the parked interval and count that TryApplyRetentionSettingsAsync saved before
    /// showing the prompt.
    /// </summary>
    private async Task ConfirmRetentionChangeAsync()
    {
        IsConfirmRetentionChangeVisible = false;
        await ApplyRetentionSettingsAsync(_pendingRetentionInterval, _pendingRetentionCount)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reloads both values from the store and raises them, so the controls move back from the
    /// rejected choice to the saved settings.
    /// </summary>
    private void CancelRetentionChange()
    {
        IsConfirmRetentionChangeVisible = false;
        _cloudBackupRetentionCount = BackupRetentionSettings.GetCloudRetentionCount();
        _cloudRetentionInterval = CloudBackupSettings.GetRetentionInterval().ToString();
        this.RaisePropertyChanged(nameof(CloudBackupRetentionCount));
        this.RaisePropertyChanged(nameof(CloudRetentionInterval));
    }

    /// <summary>
    /// Both values are saved first, then the fields are updated. With B2 configured, the
    /// orchestrator then reconciles the stored cloud backups with the new retention.
    /// </summary>
    private async Task ApplyRetentionSettingsAsync(
        BackupRetentionInterval interval,
        int count)
    {
        BackupRetentionSettings.SetCloudRetentionCount(count);
        CloudBackupSettings.SetRetentionInterval(interval);
        this.RaiseAndSetIfChanged(ref _cloudBackupRetentionCount, count, nameof(CloudBackupRetentionCount));
        this.RaiseAndSetIfChanged(ref _cloudRetentionInterval, interval.ToString(), nameof(CloudRetentionInterval));

        if (_b2Config != null)
        {
            var orchestrator = new CloudBackupOrchestrator(
                _passphraseService,
                _passphraseStore,
                _b2Config);
            await orchestrator.ReconcileRetentionAsync().ConfigureAwait(false);
        }
    }

    private void RefreshIntervalValidation()
    {
        this.RaisePropertyChanged(nameof(BackupIntervalShowsValid));
        this.RaisePropertyChanged(nameof(BackupIntervalShowsInvalid));
    }

    /// <summary>
    /// Adds the "Error: " prefix at most once. "Timeout" becomes "Error: Timeout", "Error: Timeout"
    /// stays the same, and a blank message becomes the generic text.
    /// </summary>
    private static string FormatError(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "Error: An unexpected error occurred.";
        }

        return message.StartsWith("Error: ", StringComparison.Ordinal) ? message : "Error: " + message;
    }
}
