using System;
using System.Reactive;
using Microsoft.Data.Sqlite;
using PantryDeskApp.Configuration;
using ReactiveUI;
using PantryDeskCore.Backup;
using PantryDeskCore.Data;
using PantryDeskApp.ViewModels.Admin;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// ViewModel for the Admin tab shell.
/// Manages active sub-tab state.
/// Aggregates child ViewModels for each sub-tab.
/// </summary>
public sealed class AdminViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// DataBackup is the default, and ActiveSubTabViewModel falls back to it for any unrecognised
    /// name.
    /// </summary>
    private string _activeSubTab = "DataBackup";

    /// <summary>
    /// Creates the AdminViewModel with default values.
    /// </summary>
    public AdminViewModel(AppViewModel app)
    {
        ArgumentNullException.ThrowIfNull(app);
        DataBackup = new AdminDataBackupViewModel(
            new B2BackupService(),
            new LocalUsbBackupService(),
            new AdminBackupRestoreService(),
            app.BackupPassphraseService,
            app.BackupPassphraseStore,
            app.ModalService,
            B2BackupConfigProvider.Resolve(),
            app.Shell,
            app);
        DataPurge = new AdminPurgeViewModel(app.ModalService, app.BackupPassphraseService, app.BackupPassphraseStore);
        // The connection factory is passed rather than a connection, so each sub-tab opens its own
        // connections when it needs them.
        PrintIdCards = new AdminPrintIdCardsViewModel(app.ModalService, DatabaseManager.GetConnection);
        PantrySettings = new AdminPantrySettingsViewModel(app.ModalService, DatabaseManager.GetConnection);
        // The callback tells both the shell and the backup tab when the passphrase changes on the
        // Security tab, so both show the current passphrase state.
        Security = new AdminSecurityViewModel(
            app,
            app.BackupPassphraseService,
            app.BackupPassphraseStore,
            DatabaseManager.GetConnection,
            () =>
            {
                app.NotifyBackupPassphraseStateChanged();
                DataBackup.NotifyPassphraseStateChanged();
            });

        SwitchSubTabCommand = ReactiveCommand.Create<string>(ExecuteSwitchSubTab);
    }

    /// <summary>
    /// Currently selected sub-tab name.
    /// Controls which sub-tab content is displayed.
    /// </summary>
    public string ActiveSubTab
    {
        get => _activeSubTab;
        private set
        {
            // Each Is*Active flag and ActiveSubTabViewModel is derived from ActiveSubTab, so all
            // must be raised together or the view shows the wrong tab.
            this.RaiseAndSetIfChanged(ref _activeSubTab, value);
            this.RaisePropertyChanged(nameof(IsDataBackupActive));
            this.RaisePropertyChanged(nameof(IsDataPurgeActive));
            this.RaisePropertyChanged(nameof(IsPrintIdCardsActive));
            this.RaisePropertyChanged(nameof(IsPantrySettingsActive));
            this.RaisePropertyChanged(nameof(IsSecurityActive));
            this.RaisePropertyChanged(nameof(ActiveSubTabViewModel));
        }
    }

    /// <summary>True when DataBackup sub-tab is active.</summary>
    public bool IsDataBackupActive => ActiveSubTab == "DataBackup";

    /// <summary>True when DataPurge sub-tab is active.</summary>
    public bool IsDataPurgeActive => ActiveSubTab == "DataPurge";

    /// <summary>True when PrintIdCards sub-tab is active.</summary>
    public bool IsPrintIdCardsActive => ActiveSubTab == "PrintIdCards";

    /// <summary>True when PantrySettings sub-tab is active.</summary>
    public bool IsPantrySettingsActive => ActiveSubTab == "PantrySettings";

    /// <summary>True when Security sub-tab is active.</summary>
    public bool IsSecurityActive => ActiveSubTab == "Security";

    /// <summary>Data and Backup sub-tab state and logic.</summary>
    public AdminDataBackupViewModel DataBackup { get; }

    /// <summary>Purge DB & Files sub-tab state and logic.</summary>
    public AdminPurgeViewModel DataPurge { get; }

    /// <summary>Print ID Cards sub-tab state and logic.</summary>
    public AdminPrintIdCardsViewModel PrintIdCards { get; }

    /// <summary>Db and Pantry Settings sub-tab state and logic.</summary>
    public AdminPantrySettingsViewModel PantrySettings { get; }

    /// <summary>Security sub-tab state and logic.</summary>
    public AdminSecurityViewModel Security { get; }

    /// <summary>
    /// Returns the ViewModel for the currently active sub-tab.
    /// Drives the ContentControl in AdminView.axaml.
    /// </summary>
    public ViewModelBase ActiveSubTabViewModel =>
        ActiveSubTab switch
        {
            "DataPurge" => DataPurge,
            "PrintIdCards" => PrintIdCards,
            "PantrySettings" => PantrySettings,
            "Security" => Security,
            _ => DataBackup
        };

    /// <summary>
    /// Switches to the requested sub-tab.
    /// </summary>
    public ReactiveCommand<string, Unit> SwitchSubTabCommand { get; }

    private void ExecuteSwitchSubTab(string tab)
    {
        // Any string is accepted; a name that matches no tab leaves every Is*Active flag false
        // while the Data and Backup content is still shown.
        ActiveSubTab = tab;
    }

    /// <summary>
    /// Programmatically switches to the Print ID Cards sub-tab and refreshes the tab's state and preview.
    /// </summary>
    public void SwitchToPrintIdCards()
    {
        ActiveSubTab = "PrintIdCards";
        // The refresh is called because selecting the tab alone does not reload its state and
        // preview.
        PrintIdCards.RefreshPrintIdCardsTab();
    }

    /// <summary>
    /// Releases resources held by the Data and Backup and Print ID Cards sub-tabs.
    /// </summary>
    public void Dispose()
    {
        // Only these two sub-tabs are disposed here; the other sub-tab view models are not
        // disposed by this method.
        DataBackup.Dispose();
        PrintIdCards.Dispose();
    }
}
