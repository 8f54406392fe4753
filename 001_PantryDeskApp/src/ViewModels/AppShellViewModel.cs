/*
 * Holds the shell's session state: the signed-in role and how fresh the cloud and local backups
 * are, exposed as display text and indicator colours. Each backing property's setter also raises
 * change notifications for the text and colour values derived from it, so bindings refresh
 * together. InitialiseAsync sets the role on the UI thread and then runs RefreshBackupStatusAsync.
 * The refresh reads the dirty flag, the last cloud backup time (only when a B2 config is given)
 * and the last manual local backup time, then assigns all three on the UI thread. The cloud colour
 * compares retention periods, while the local colour counts calendar days.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.Configuration;
using PantryDeskCore.Backup;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class AppShellViewModel : ReactiveObject
{
    // Login starts the status refresh without awaiting it; its result goes to the UI thread of the
    // app that made this shell, even when the refresh ends after that app has gone.
    private readonly Dispatcher _dispatcher = Dispatcher.UIThread;
    private string _role = string.Empty;
    private DateTimeOffset? _lastCloudBackupTime;
    private DateTime? _lastLocalBackupTime;
    private bool _isCloudDirty;

    public string Role
    {
        get => _role;
        private set
        {
            this.RaiseAndSetIfChanged(ref _role, value);
            // IsAdmin is derived from Role, so it is re-raised here. The ordinal comparison means
            // only the exact string "Admin" grants admin.
            this.RaisePropertyChanged(nameof(IsAdmin));
        }
    }

    public bool IsAdmin => string.Equals(Role, "Admin", StringComparison.Ordinal);

    public DateTimeOffset? LastCloudBackupTime
    {
        get => _lastCloudBackupTime;
        private set
        {
            this.RaiseAndSetIfChanged(ref _lastCloudBackupTime, value);
            this.RaisePropertyChanged(nameof(LastCloudBackupDisplay));
            this.RaisePropertyChanged(nameof(CloudBackupIndicatorColor));
        }
    }

    public DateTime? LastLocalBackupTime
    {
        get => _lastLocalBackupTime;
        private set
        {
            this.RaiseAndSetIfChanged(ref _lastLocalBackupTime, value);
            this.RaisePropertyChanged(nameof(LastLocalBackupDisplay));
            this.RaisePropertyChanged(nameof(LocalBackupIndicatorColor));
        }
    }

    public bool IsCloudDirty
    {
        get => _isCloudDirty;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isCloudDirty, value);
            // The dirty flag overrides both the cloud text and the cloud colour, so both are
            // re-raised whenever it changes.
            this.RaisePropertyChanged(nameof(LastCloudBackupDisplay));
            this.RaisePropertyChanged(nameof(CloudBackupIndicatorColor));
        }
    }

    public string LastCloudBackupDisplay
    {
        get
        {
            // A pending change that has not been backed up takes precedence over any timestamp, so
            // even a recent backup shows this text.
            if (IsCloudDirty)
                return "Changes not backed up";
            return LastCloudBackupTime is { } t
                ? $"Last Cloud Backup: {t.LocalDateTime:yyyy-MM-dd HH:mm:ss}"
                : "Last Cloud Backup: No backup yet";
        }
    }

    public string LastLocalBackupDisplay =>
        LastLocalBackupTime is { } t
            ? $"Last Local Backup: {t:yyyy-MM-dd HH:mm:ss}"
            : "Last Local Backup: No backup yet";

    public BackupIndicatorColor CloudBackupIndicatorColor
    {
        get
        {
            if (IsCloudDirty)
                return BackupIndicatorColor.Unsynced;
            return ComputeCloudIndicatorColor(LastCloudBackupTime);
        }
    }
        
    public BackupIndicatorColor LocalBackupIndicatorColor =>
        ComputeIndicatorColor(LastLocalBackupTime);

    /// <summary>
    /// Green when the last backup falls in the current retention period, Yellow when it falls in
    /// the period just before it, otherwise Red. Period keys are compared as strings, so
    /// GetPreviousPeriod must produce keys in the same format that BackupRetentionPeriodHelper
    /// returns.
    /// </summary>
    private static BackupIndicatorColor ComputeCloudIndicatorColor(DateTimeOffset? lastBackup)
    {
        if (lastBackup is null)
            return BackupIndicatorColor.Red;

        var interval = CloudBackupSettings.GetRetentionInterval();
        var backupRetentionPeriod = BackupRetentionPeriodHelper.GetRetentionPeriod(lastBackup.Value, interval);
        var currentRetentionPeriod        = BackupRetentionPeriodHelper.CurrentRetentionPeriod(interval);

        // A backup exists for this retention period
        if (backupRetentionPeriod == currentRetentionPeriod)
            return BackupIndicatorColor.Green;

        // Check if backup exists for the previous retention period
        var previousPeriod = GetPreviousPeriod(currentRetentionPeriod, interval);
        if (backupRetentionPeriod == previousPeriod)
            return BackupIndicatorColor.Yellow;

        // No backup exists for current or previous retention period
        return BackupIndicatorColor.Red;
    }

    /// <summary>
    /// Steps back one period by parsing the key. Daily and weekly keys parse as yyyy-MM-dd; monthly
    /// keys parse as yyyy-MM with "-01" appended, so a January key steps back to December of the
    /// year before. An unknown interval returns the current key, so it can never yield Yellow.
    /// </summary>
    private static string GetPreviousPeriod(string currentPeriod, BackupRetentionInterval interval)
    {
        return interval switch
        {
            BackupRetentionInterval.Daily => DateTime.ParseExact(currentPeriod, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                .AddDays(-1)
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            
            BackupRetentionInterval.Weekly => DateTime.ParseExact(currentPeriod, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                .AddDays(-7)
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            
            BackupRetentionInterval.Monthly => DateTime.ParseExact(currentPeriod + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                .AddMonths(-1)
                .ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
            
            _ => currentPeriod
        };
    }

    private static BackupIndicatorColor ComputeIndicatorColor(DateTimeOffset? lastBackup)
    {
        if (lastBackup is null)
            return BackupIndicatorColor.Red;

        return ComputeIndicatorColor(lastBackup.Value.LocalDateTime.Date);
    }

    private static BackupIndicatorColor ComputeIndicatorColor(DateTime? lastBackup)
    {
        if (lastBackup is null)
            return BackupIndicatorColor.Red;

        // Dropping the time of day means a backup late yesterday counts as one day old.
        return ComputeIndicatorColor(lastBackup.Value.Date);
    }

    /// <summary>
    /// Compares whole local calendar days. For example, 2 days old gives Green, 5 gives Yellow and
    /// 8 gives Red. A backup date in the future gives a negative count, which is Green.
    /// </summary>
    private static BackupIndicatorColor ComputeIndicatorColor(DateTime backupDate)
    {
        var daysSinceBackup = (DateTime.Today - backupDate).Days;

        if (daysSinceBackup <= 2)
            return BackupIndicatorColor.Green;

        if (daysSinceBackup <= 7)
            return BackupIndicatorColor.Yellow;

        return BackupIndicatorColor.Red;
    }

    public string AppVersionDisplay { get; } = AppVersionProvider.Display;

    public async Task InitialiseAsync(string role, B2BackupConfig? b2Config)
    {
        await _dispatcher.InvokeAsync(() =>
        {
            // A null role becomes empty, so IsAdmin is false.
            Role = role ?? string.Empty;
        });

        // The refresh continues off the UI thread and marshals its own property updates.
        await RefreshBackupStatusAsync(b2Config).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the refresh, this setter does not hop to the UI thread, so its change notifications
    /// fire on the caller's thread.
    /// </summary>
    public void SetLastLocalBackupTime(DateTime timestamp)
    {
        LastLocalBackupTime = timestamp;
    }
    
    public async Task RefreshBackupStatusAsync(B2BackupConfig? b2Config)
    {
        // Read before the network call, which can take a while.
        var dirty = CloudBackupDirtyTracker.IsDirty();

        DateTimeOffset? lastCloud = null;
        if (b2Config is not null)
        {
            try
            {
                // Any failure, whether network or configuration, becomes null. That shows "No
                // backup yet" and Red unless the dirty flag is set.
                lastCloud = await new B2BackupService()
                    .GetLastBackupTimeAsync(b2Config)
                    .ConfigureAwait(false);
            }
            catch
            {
                lastCloud = null;
            }
        }

        DateTime? lastLocal;
        try
        {
            // A failure reading the local backup record is treated as no backup.
            lastLocal = LocalUsbBackupService.GetLastManualBackupTime();
        }
        catch
        {
            lastLocal = null;
        }

        // The setters raise change notifications that bindings expect on the UI thread, so all
        // three values are assigned there in one call.
        await _dispatcher.InvokeAsync(() =>
        {
            IsCloudDirty = dirty;
            LastCloudBackupTime = lastCloud;
            LastLocalBackupTime = lastLocal;
        });
    }
}
