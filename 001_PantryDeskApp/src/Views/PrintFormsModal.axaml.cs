/*
 * Shows the print-forms modal, answers its view model's save-file request with a PDF save dialog,
 * and fixes the card's width once it is first laid out. On each DataContext change, the previous
 * handler registration is disposed. If the new context is a PrintFormsViewModel, a fresh handler
 * is registered, so only the current view model is served.
 */
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Controls;
using PantryDeskApp.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;

namespace PantryDeskApp.Views;


public partial class PrintFormsModal : UserControl
{
    private CompositeDisposable? _interactionDisposables;
    /// <summary>
    /// Set once the card width is fixed and never cleared, so later layout passes leave the width
    /// alone.
    /// </summary>
    private bool _cardWidthLocked;

    public PrintFormsModal()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        ModalCard.LayoutUpdated += OnModalCardLayoutUpdated;
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Remove availableSize.Width cap so container size animations are reflected immediately.
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    private void OnModalCardLayoutUpdated(object? sender, System.EventArgs e)
    {
        if (_cardWidthLocked || ModalCard.Bounds.Width <= 0) return;
        _cardWidthLocked = true;
        // Unsubscribing stops this check from running on every later layout pass.
        ModalCard.LayoutUpdated -= OnModalCardLayoutUpdated;

        var lockedWidth = ModalCard.Bounds.Width;
        // Setting Width, MinWidth and MaxWidth to the first measured width, e.g. 480, keeps the
        // card at 480 even when its content later changes size.
        ModalCard.Width = lockedWidth;
        ModalCard.MinWidth = lockedWidth;
        ModalCard.MaxWidth = lockedWidth;
    }
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        _interactionDisposables?.Dispose();
        _interactionDisposables = null;

        // Any other DataContext, including null, leaves no handler registered.
        if (DataContext is not PrintFormsViewModel vm) return;

        _interactionDisposables = new CompositeDisposable();

        _interactionDisposables.Add(
            vm.SaveFilePicker.RegisterHandler(async context =>
            {
                var path = await PickSavePdfPathAsync(vm).ConfigureAwait(true);
                // The output is null when there is no storage provider, the dialog is cancelled,
                // or the file has no local path.
                context.SetOutput(path);
            }));

    }

    private IStorageProvider? GetStorageProvider() =>
        TopLevel.GetTopLevel(this)?.StorageProvider;

    private async Task<string?> PickSavePdfPathAsync(PrintFormsViewModel vm)
    {
        var provider = GetStorageProvider();
        // There is no provider when the control isn't attached to a TopLevel.
        if (provider == null) return null;

        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export PDF",
            SuggestedFileName = vm.BuildSuggestedFileName(),
            DefaultExtension = "pdf",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("PDF Files") { Patterns = new[] { "*.pdf" } }
            }
        }).ConfigureAwait(true);

        return file?.TryGetLocalPath();
    }
}
