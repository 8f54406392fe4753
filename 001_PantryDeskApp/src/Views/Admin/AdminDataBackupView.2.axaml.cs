/*
 * Runs the view model's restore-selected-cloud-backup command when the cloud backups list is
 * double-tapped.
 */
using Avalonia.Input;
using PantryDeskApp.ViewModels.Admin;
using ReactiveUI;

namespace PantryDeskApp.Views.Admin;

public partial class AdminDataBackupView : ActivatableUserControl<AdminDataBackupViewModel>
{
    /// <summary>
    /// Does nothing while no view model is bound; null is passed as the command argument.
    /// </summary>
    private void CloudBackupsList_DoubleTapped(object? sender, TappedEventArgs e)
        => ViewModel?.RestoreSelectedCloudBackupCommand.Execute(null);
}
