/*
 * Backs the admin backup settings screen: the automatic cloud backup switch, the backup interval
 * and the cloud retention count. Initialize loads saved values with IsLoadingCloudSettings set, so
 * setters that react to user edits can tell loading from editing. The automatic switch is
 * persisted through the settings provider as soon as it is set. The interval text passes to
 * PersistBackupIntervalIfValid on each change. A changed retention count is recorded as pending
 * and handed to RunCleanupAfterRetentionSave. Demo mode and backup compatibility come from the
 * shell and BackupCompatibility and decide whether cloud backup is reported unavailable.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PantryDeskApp.Services.Backup;
using PantryDeskApp.Services.CloudBackup;
using PantryDeskApp.Services.DatabaseBackup;
using PantryDeskApp.Services.RestoreStaging;
using PantryDeskCore.Data.Settings;
using PantryDeskCore.Services.Backup;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

public sealed partial class AdminDataBackupViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Retention counts below this value are never stored; the retention setter resets the shown
    /// text to it instead.
    /// </summary>
    public const int MinimumCloudBackupRetentionCount = 1;

    private readonly Func<Task> _requestClose;
    private readonly ILocalDatabaseBackupService _localDatabaseBackupService;
    private readonly IRestoreSafetyBackupService _restoreSafetyBackupService;
    private readonly ICloudBackupSettingsProvider _cloudBackupSettingsProvider;
    private readonly ICloudBackupUploadService _cloudBackupUploadService;
    private readonly IBackupRetentionSettingsService _backupRetentionSettingsService;
    private readonly BackupRetentionCleanupService _backupRetentionCleanupService;
    private readonly string? _backupDestinationPathOverride;
    private bool _automaticCloudBackupEnabled;
    private string _backupIntervalText;
    private bool _isLoadingCloudSettings;
    private bool _backupIntervalShowsInvalid;
    private int _cloudBackupRetentionCount;
    /// <summary>
    /// The retention count last read from settings, against which each new count is compared to
    /// decide whether anything changed.
    /// </summary>
    private int _lastSavedCloudBackupRetentionCount;
    private string _cloudRetentionInterval = string.Empty;
    private bool _isConfirmRetentionChangeVisible;
    private string? _retentionChangePrompt;

    public AdminDataBackupViewModel(
        AppShellViewModel shell,
        Func<Task> requestClose,
        ILocalDatabaseBackupService localDatabaseBackupService,
        IRestoreSafetyBackupService restoreSafetyBackupService,
        ICloudBackupSettingsProvider cloudBackupSettingsProvider,
        ICloudBackupUploadService cloudBackupUploadService,
        IBackupRetentionSettingsService backupRetentionSettingsService,
        BackupRetentionCleanupService backupRetentionCleanupService,
        string? backupDestinationPathOverride = null)
    {
        Shell = shell;
        _requestClose = requestClose;
        _localDatabaseBackupService = localDatabaseBackupService;
        _restoreSafetyBackupService = restoreSafetyBackupService;
        _cloudBackupSettingsProvider = cloudBackupSettingsProvider;
        _cloudBackupUploadService = cloudBackupUploadService;
        _backupRetentionSettingsService = backupRetentionSettingsService;
        _backupRetentionCleanupService = backupRetentionCleanupService;
        _backupDestinationPathOverride = backupDestinationPathOverride;
        // The constructor fills the backing field directly, so no persistence or binding refresh
        // runs before Initialize.
        _backupIntervalText = _cloudBackupSettingsProvider.CurrentOperationalMinutes.ToString(CultureInfo.InvariantCulture);

        BackupNowCommand = ReactiveCommand.CreateFromTask(BackupNowAsync);
        ConfirmRetentionChangeCommand = ReactiveCommand.CreateFromTask(ConfirmRetentionChangeAsync);
        CancelRetentionChangeCommand = ReactiveCommand.CreateFromTask(CancelRetentionChangeAsync);
    }

    public string? DemoModeBackupNotice => Shell.DemoModeBackupNotice;

    public bool IsDemoMode => Shell.IsDemoMode;

    public bool ShowCloudBackupUnavailableStatus => !string.IsNullOrWhiteSpace(CloudBackupUnavailableMessage);

    /// <summary>
    /// Demo mode is checked first, so in demo mode the demo message wins even when the backup
    /// format is also unsupported.
    /// </summary>
    public string? CloudBackupUnavailableMessage =>
        Shell.IsDemoMode
            ? "Not available in demo mode"
            : !BackupCompatibility.IsBackupSupported
                ? "Older backup formats are not supported in this version."
                : null;

    public AppShellViewModel Shell { get; }

    public bool IsLoadingCloudSettings
    {
        get => _isLoadingCloudSettings;
        private set => this.RaiseAndSetIfChanged(ref _isLoadingCloudSettings, value);
    }

    public bool AutomaticCloudBackupEnabled
    {
        get => _automaticCloudBackupEnabled;
        set
        {
            // The value is saved before the change check, so setting the current value again still
            // writes it to the settings provider.
            _cloudBackupSettingsProvider.SaveAutomaticCloudBackupEnabled(value);
            this.RaiseAndSetIfChanged(ref _automaticCloudBackupEnabled, value);
            NotifyBindingsChanged();
        }
    }

    /// <summary>
    /// Stays false while settings are loading, whatever the interval's validity.
    /// </summary>
    public bool BackupIntervalShowsValid => !IsLoadingCloudSettings && !BackupIntervalShowsInvalid;

    public string BackupIntervalText
    {
        get => _backupIntervalText;
        set
        {
            this.RaiseAndSetIfChanged(ref _backupIntervalText, value);
            // Every edit, including partial typing, is offered for saving; only values the method
            // accepts are persisted.
            PersistBackupIntervalIfValid(value);
            NotifyBindingsChanged();
        }
    }

    public bool BackupIntervalShowsInvalid
    {
        get => _backupIntervalShowsInvalid;
        private set
        {
            this.RaiseAndSetIfChanged(ref _backupIntervalShowsInvalid, value);
            NotifyBindingsChanged();
        }
    }

    public int CloudBackupRetentionCount
    {
        get => _cloudBackupRetentionCount;
        set
        {
            // Out-of-range values are dropped: with a minimum of 1, entering 0 leaves the stored
            // count unchanged and, outside loading, shows "1" again.
            if (value < MinimumCloudBackupRetentionCount)
            {
                if (!IsLoadingCloudSettings)
                {
                    CloudRetentionInterval = MinimumCloudBackupRetentionCount.ToString(CultureInfo.InvariantCulture);
                }

                return;
            }

            // Returning to the saved count only updates the field and starts no pending change or
            // cleanup.
            if (value == _lastSavedCloudBackupRetentionCount)
            {
                this.RaiseAndSetIfChanged(ref _cloudBackupRetentionCount, value);
                return;
            }

            // With a saved count of 5, entering 3 records 3 as pending, shows "3" and calls
            // RunCleanupAfterRetentionSave.
            _pendingRetentionCount = value;
            this.RaiseAndSetIfChanged(ref _cloudBackupRetentionCount, value);
            if (!IsLoadingCloudSettings)
            {
                CloudRetentionInterval = value.ToString(CultureInfo.InvariantCulture);
            }

            RunCleanupAfterRetentionSave();
        }
    }

    public string CloudRetentionInterval
    {
        get => _cloudRetentionInterval;
        set => this.RaiseAndSetIfChanged(ref _cloudRetentionInterval, value);
    }

    public bool IsConfirmRetentionChangeVisible
    {
        get => _isConfirmRetentionChangeVisible;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isConfirmRetentionChangeVisible, value);
            NotifyBindingsChanged();
        }
    }

    public string? RetentionChangePrompt
    {
        get => _retentionChangePrompt;
        private set => this.RaiseAndSetIfChanged(ref _retentionChangePrompt, value);
    }

    public ReactiveCommand<Unit, Unit> BackupNowCommand { get; }

    public ReactiveCommand<Unit, Unit> ConfirmRetentionChangeCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelRetentionChangeCommand { get; }

    /// <summary>
    /// The retention count awaiting handling after an edit; Initialize sets it to the saved count
    /// so nothing starts out pending.
    /// </summary>
    private int _pendingRetentionCount;

    public void Initialize()
    {
        // The loading flag is set first so the setters reached below can tell this pass from user
        // edits.
        IsLoadingCloudSettings = true;
        _automaticCloudBackupEnabled = _cloudBackupSettingsProvider.AutomaticCloudBackupEnabled;
        this.RaisePropertyChanged(nameof(AutomaticCloudBackupEnabled));
        // Goes through the setter, so the loaded interval also passes through
        // PersistBackupIntervalIfValid and the binding refresh.
        BackupIntervalText = _cloudBackupSettingsProvider.CurrentOperationalMinutes.ToString(CultureInfo.InvariantCulture);
        _lastSavedCloudBackupRetentionCount = _backupRetentionSettingsService.GetRetentionCount();
        // The retention fields are written directly to skip the setter's pending-change and
        // cleanup path; a notification is raised afterward for the view.
        _cloudBackupRetentionCount = _lastSavedCloudBackupRetentionCount;
        _pendingRetentionCount = _lastSavedCloudBackupRetentionCount;
        this.RaisePropertyChanged(nameof(CloudBackupRetentionCount));
        CloudRetentionInterval = _lastSavedCloudBackupRetentionCount.ToString(CultureInfo.InvariantCulture);
        IsLoadingCloudSettings = false;
        // Runs after the loading flag clears, so derived properties such as
        // BackupIntervalShowsValid are re-read with loading off.
        NotifyBindingsChanged();
    }
}
