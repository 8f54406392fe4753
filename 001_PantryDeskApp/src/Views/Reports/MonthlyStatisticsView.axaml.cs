/*
 * Connects the monthly statistics view model's PDF save request to the platform save dialog. Each
 * time the data context changes, the previous handler is disposed and a new one is registered on
 * the current view model, so only the attached view model reaches this view. The handler opens a
 * save picker with the suggested file name and returns a local path, or null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PantryDeskApp.ViewModels.Reports;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace PantryDeskApp.Views.Reports;

public partial class MonthlyStatisticsView : ActivatableUserControl<MonthlyStatisticsViewModel>
{
    private CompositeDisposable? _interactionDisposables;

    public MonthlyStatisticsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Dropping the old registration first keeps a replaced view model from still opening
        // dialogs through this view.
        _interactionDisposables?.Dispose();
        _interactionDisposables = null;

        var viewModel = ViewModel;
        if (viewModel is null)
        {
            return;
        }

        _interactionDisposables = new CompositeDisposable(
            viewModel.SaveMonthlyPdfPicker.RegisterHandler(async context =>
            {
                context.SetOutput(await PickPdfPathAsync(context.Input).ConfigureAwait(true));
            }));
    }

    private async Task<string?> PickPdfPathAsync(string suggestedFileName)
    {
        // Without a top level, such as when the view is detached, the request gets null, the same
        // result as a cancelled dialog.
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Monthly Statistics PDF",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "pdf",
            FileTypeChoices =
            [
                new FilePickerFileType("PDF Document")
                {
                    Patterns = ["*.pdf"]
                }
            ]
        }).ConfigureAwait(true);

        // Null when the user cancels or the chosen file has no local file-system path.
        return file?.TryGetLocalPath();
    }
}
