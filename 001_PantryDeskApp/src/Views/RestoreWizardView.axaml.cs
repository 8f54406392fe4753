/*
 * Connects the restore wizard view model's local-backup picker interaction to Avalonia's file
 * picker. On each data context change, the previous handler registration is disposed and a new
 * handler is registered on the current view model. That handler opens a single-file picker
 * filtered to .enc files and returns the chosen local path, or null.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using PantryDeskApp.ViewModels;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace PantryDeskApp.Views;

public partial class RestoreWizardView : ActivatableUserControl<RestoreWizardViewModel>
{
    private CompositeDisposable? _interactionDisposables;

    public RestoreWizardView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Disposing first keeps a replaced view model's interaction from still reaching this view.
        _interactionDisposables?.Dispose();
        _interactionDisposables = null;

        if (ViewModel is not { } vm)
        {
            return;
        }

        _interactionDisposables = new CompositeDisposable();
        _interactionDisposables.Add(vm.OpenLocalBackupPicker.RegisterHandler(async context =>
        {
            var path = await PickOpenLocalBackupPathAsync().ConfigureAwait(true);
            context.SetOutput(path);
        }));
    }

    private IStorageProvider? GetStorageProvider()
    {
        // This is null while the control is not attached to a top level, which the picker path
        // treats as no selection.
        return TopLevel.GetTopLevel(this)?.StorageProvider;
    }

    private async Task<string?> PickOpenLocalBackupPathAsync()
    {
        var storageProvider = GetStorageProvider();
        if (storageProvider is null)
        {
            return null;
        }

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Backup File",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Encrypted backup")
                {
                    Patterns = ["*.enc"],
                }
            ],
        }).ConfigureAwait(true);

        // A cancelled picker returns an empty list, giving null, and TryGetLocalPath can also
        // return null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
