/*
 * Connects the yearly statistics view model's PDF save request to the platform save dialog. Each
 * time the data context changes, the view drops its earlier handler and registers a new one on the
 * current view model's SaveYearlyPdfPicker interaction. That handler opens the picker with the
 * suggested file name and replies with the chosen local path, or null.
 */
#nullable disable
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PantryDeskApp.ViewModels.Reports;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace PantryDeskApp.Views.Reports;

public partial class YearlyStatisticsView : ActivatableUserControl<YearlyStatisticsViewModel>
{
    /// <summary>
    /// Holds the handler registration for the bound view model, or null while none is bound.
    /// </summary>
    private CompositeDisposable _interactionDisposables;

    public YearlyStatisticsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// As in MonthlyStatisticsView: the PDF save picker answers only the current view model's
    /// interaction.
    /// </summary>
    private void OnDataContextChanged(object sender, System.EventArgs e)
    {
        // Disposing first unregisters the previous view model's handler.
        _interactionDisposables?.Dispose();
        _interactionDisposables = null;

        var viewModel = ViewModel;
        if (viewModel is null)
        {
            return;
        }

        _interactionDisposables = new CompositeDisposable(
            viewModel.SaveYearlyPdfPicker.RegisterHandler(async context =>
            {
                // ConfigureAwait(true) resumes on the captured context.
                context.SetOutput(await PickPdfPathAsync(context.Input).ConfigureAwait(true));
            }));
    }

    private async Task<string> PickPdfPathAsync(string suggestedFileName)
    {
        // Without a TopLevel there is no picker, and the export treats null as cancelled.
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Yearly Statistics PDF",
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

        // A cancelled dialog yields a null file, so null is returned.
        return file?.TryGetLocalPath();
    }
}
