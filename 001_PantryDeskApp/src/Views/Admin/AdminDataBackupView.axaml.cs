/*
 * Answers the backup view model's file and folder picker requests with the platform's native
 * dialogs, passing back a local path or null. Each time the data context changes, the handlers on
 * the previous view model are released and new ones are registered on the current one.
 * Double-tapping the cloud backups list runs the view model's restore-from-cloud command.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PantryDeskApp.ViewModels.Admin;
using PantryDeskCore.Backup;
using ReactiveUI;

namespace PantryDeskApp.Views.Admin;

public partial class AdminDataBackupView : ActivatableUserControl<AdminDataBackupViewModel>
{
    /// <summary>
    /// Holds the handler registrations for the current view model, so one Dispose call removes all
    /// of them.
    /// </summary>
    CompositeDisposable? _interactionDisposables;

    public AdminDataBackupView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Releasing the old registrations first keeps a replaced view model from still opening
        // dialogs through this view.
        _interactionDisposables?.Dispose();
        _interactionDisposables = null;

        // With no view model, no handlers remain registered.
        if (ViewModel is not { } vm) return;
        _interactionDisposables = [];

        _interactionDisposables.Add(vm.SaveLocalBackupPicker.RegisterHandler(async ctx =>
        {
            // Resuming on the captured context sets the interaction output back on the UI thread.
            var path = await PickSaveLocalBackupPathAsync().ConfigureAwait(true);
            ctx.SetOutput(path);
        }));
        _interactionDisposables.Add(vm.OpenLocalBackupPicker.RegisterHandler(async ctx =>
        {
            var path = await PickOpenLocalBackupPathAsync().ConfigureAwait(true);
            ctx.SetOutput(path);
        }));
        _interactionDisposables.Add(vm.ExportFolderPicker.RegisterHandler(async ctx =>
        {
            var path = await PickExportPathAsync().ConfigureAwait(true);
            ctx.SetOutput(path);
        }));
    }

    /// <summary>
    /// Null when the control has no top level, for example before it is attached; every picker then
    /// returns null.
    /// </summary>
    IStorageProvider? GetStorageProvider() =>
        TopLevel.GetTopLevel(this)?.StorageProvider;

    async Task<string?> PickSaveLocalBackupPathAsync()
    {
        var provider = GetStorageProvider();
        if (provider is null) return null;

        var suggestedName = LocalUsbBackupService.BuildBackupFileName();
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Local Backup",
            SuggestedFileName = suggestedName,
            DefaultExtension = "enc",
            FileTypeChoices =
            [
                new FilePickerFileType("Encrypted backup") { Patterns = ["*.enc"] }
            ]
        }).ConfigureAwait(true);

        // A cancelled dialog gives no file, and TryGetLocalPath gives null for storage without a
        // local path.
        return file?.TryGetLocalPath();
    }

    async Task<string?> PickOpenLocalBackupPathAsync()
    {
        var provider = GetStorageProvider();
        if (provider is null) return null;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Backup File",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Encrypted backup") { Patterns = ["*.enc"] }
            ]
        }).ConfigureAwait(true);

        // A cancelled dialog returns an empty list, which becomes null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    async Task<string?> PickExportPathAsync()
    {
        var provider = GetStorageProvider();
        if (provider is null || ViewModel is null) return null;

        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = ViewModel.IsExportingCsv ? "Select folder for CSV export" : "Select folder for JSON export",
            AllowMultiple = false
        }).ConfigureAwait(true);

        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    void CloudBackupsList_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        // The empty error handler stops a failed restore from being rethrown out of the
        // subscription.
        vm.RestoreFromCloudCommand.Execute().Subscribe(_ => { }, _ => { });
    }
}
