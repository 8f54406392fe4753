/*
 * Holds the shell's bindable state: demo mode, the demo backup notice, the cloud backup indicator
 * colour and the last cloud backup text. It also exposes a set of optional commands. The state
 * properties have private setters and raise change notifications; AdminDataBackupViewModel reads
 * IsDemoMode and DemoModeBackupNotice from it.
 */
using System;
using System.Reactive;
using Avalonia.Threading;
using PantryDeskCore.Data.Backup;
using PantryDeskCore.Data.Settings;
using PantryDeskCore.Services.Backup;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class AppShellViewModel : ViewModelBase
{
    private string? _lastCloudBackupDisplay;
    /// <summary>
    /// The indicator starts red until a backup status sets another colour.
    /// </summary>
    private BackupIndicatorColor _cloudBackupIndicatorColor = BackupIndicatorColor.Red;
    private string? _demoModeBackupNotice;
    private bool _isDemoMode;

    /// <summary>
    /// Built this way, ExportDiagnosticReport stays null and every command property is null.
    /// </summary>
    public AppShellViewModel()
    {
    }

    public AppShellViewModel(
        IExportDiagnosticReportAction exportDiagnosticReport,
        Action notifyDataChanged)
    {
        // Only the export action is stored; the other argument is not kept.
        ExportDiagnosticReport = exportDiagnosticReport;
    }

    public bool IsDemoMode
    {
        get => _isDemoMode;
        private set => this.RaiseAndSetIfChanged(ref _isDemoMode, value);
    }

    public string? DemoModeBackupNotice
    {
        get => _demoModeBackupNotice;
        private set => this.RaiseAndSetIfChanged(ref _demoModeBackupNotice, value);
    }

    public BackupIndicatorColor CloudBackupIndicatorColor
    {
        get => _cloudBackupIndicatorColor;
        private set => this.RaiseAndSetIfChanged(ref _cloudBackupIndicatorColor, value);
    }

    public string? LastCloudBackupDisplay
    {
        get => _lastCloudBackupDisplay;
        private set => this.RaiseAndSetIfChanged(ref _lastCloudBackupDisplay, value);
    }

    /// <summary>
    /// Null when the shell was built with the parameterless constructor, so callers must check
    /// before using it.
    /// </summary>
    public IExportDiagnosticReportAction? ExportDiagnosticReport { get; }

    public ReactiveCommand<Unit, Unit>? OpenAccountManagementCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? OpenAccountForgottenPinCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? OpenNewEnvironmentCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? ExportDiagnosticReportCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? OpenChangelogCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? OpenCalendarHelpCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? PrintCalendarMonthCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? OpenDataBackupCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? OpenLogsCommand { get; private set; }

    public ReactiveCommand<Unit, Unit>? ExitAppCommand { get; private set; }
}
