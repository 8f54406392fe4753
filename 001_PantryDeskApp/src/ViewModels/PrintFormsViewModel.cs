/*
 * Lets the user pick a blank registration or deck sign-in form. The form can be exported as a PDF
 * to a path the view supplies, or written to a temp file and opened in the default viewer for
 * printing. Both commands share IsBusy, which disables them while one runs, and they report the
 * result through StatusMessage and StatusIsSuccess. The pantry name for the deck form is read from
 * the config table on each run.
 */
using PantryDeskApp.Services;
using PantryDeskCore.Data;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class PrintFormsViewModel : ViewModelBase
{
    private readonly OverlayModalService _modalService;

    /// <summary>
    /// Must match one of the AvailableForms strings exactly. Any value other than Deck Sign In
    /// produces the registration form.
    /// </summary>
    private string _selectedForm = "Registration";
    private string _statusMessage = string.Empty;
    private bool _statusIsSuccess;
    private bool _isBusy;

    public PrintFormsViewModel(OverlayModalService modalService)
    {
        _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));

        AvailableForms = new ObservableCollection<string>
        {
            "Registration",
            "Deck Sign In"
        };

        var canExecuteExport = this.WhenAnyValue(x => x.IsBusy).Select(b => !b);

        ExportPdfCommand = ReactiveCommand.CreateFromTask(ExportPdfAsync, canExecuteExport);
        PrintCommand = ReactiveCommand.CreateFromTask(PrintAsync, canExecuteExport);
        CloseCommand = ReactiveCommand.Create(_modalService.HidePrintForms);

        // The view answers this with a file path. A null or blank answer is treated as a cancelled
        // export.
        SaveFilePicker = new Interaction<Unit, string?>();
    }

    public ObservableCollection<string> AvailableForms { get; }

    public string SelectedForm
    {
        get => _selectedForm;
        set => this.RaiseAndSetIfChanged(ref _selectedForm, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public bool StatusIsSuccess
    {
        get => _statusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _statusIsSuccess, value);
    }

    public Interaction<Unit, string?> SaveFilePicker { get; }

    public ReactiveCommand<Unit, Unit> ExportPdfCommand { get; }
    public ReactiveCommand<Unit, Unit> PrintCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    private async Task ExportPdfAsync()
    {
        ClearStatus();

        // The picker is shown before IsBusy is set, so a cancelled dialog returns without touching
        // busy state or status.
        var path = await SaveFilePicker.Handle(Unit.Default).FirstAsync();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var foodPantryName = GetFoodPantryName();
            GeneratePdf(SelectedForm, path, foodPantryName);
            SetStatus($"PDF exported successfully to:\n{path}", true);
        }
        catch (Exception ex)
        {
            SetStatus($"Error exporting PDF: {ex.Message}", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task PrintAsync()
    {
        ClearStatus();
        IsBusy = true;

        string? tempPdfPath = null;
        try
        {
            var foodPantryName = GetFoodPantryName();

            // A fresh GUID, written as 32 hex digits with no dashes, keeps repeated prints from
            // colliding. For example, the name is DeckSignIn_ followed by the GUID and .pdf.
            var tempName = $"{(SelectedForm == "Deck Sign In" ? "DeckSignIn" : "Registration")}_{Guid.NewGuid():N}.pdf";
            tempPdfPath = Path.Combine(Path.GetTempPath(), tempName);

            GeneratePdf(SelectedForm, tempPdfPath, foodPantryName);

            var psi = new ProcessStartInfo
            {
                FileName = tempPdfPath,
                UseShellExecute = true
            };

            // Shell execute opens the PDF in whatever app is registered for the file type. The
            // user then prints from that app.
            Process.Start(psi);

            SetStatus("PDF opened in default viewer. Use File > Print or Ctrl+P to print the document.", true);
        }
        catch (Exception ex)
        {
            // If the PDF was written but could not be opened, the user is told where it is. The
            // path is then cleared so the delayed delete below leaves the file in place.
            if (tempPdfPath != null && File.Exists(tempPdfPath))
            {
                SetStatus($"Could not open PDF for printing. File saved to:\n{tempPdfPath}\n\nError: {ex.Message}", false);
                tempPdfPath = null;
            }
            else
            {
                SetStatus($"Error preparing print: {ex.Message}", false);
            }
        }
        finally
        {
            IsBusy = false;
        }

        // Schedule delete without blocking; file may still be open in the PDF viewer
        if (tempPdfPath != null)
        {
            // Deletes the file in the background after 10 seconds so the viewer has time to open
            // it. Failures, such as a file still locked by the viewer, are ignored.
            _ = Task.Run(async () =>
            {
                await Task.Delay(10_000).ConfigureAwait(false);
                try
                {
                    if (File.Exists(tempPdfPath))
                    {
                        File.Delete(tempPdfPath);
                    }
                }
                catch
                {
                    // Best-effort cleanup only
                }
            });
        }
    }

    /// <summary>
    /// Gives a default save name that matches the selected form.
    /// </summary>
    public string BuildSuggestedFileName()
    {
        return SelectedForm == "Deck Sign In"
            ? "DeckSignInForm.pdf"
            : "RegistrationForm.pdf";
    }

    private static void GeneratePdf(string selectedForm, string filePath, string? foodPantryName)
    {
        if (selectedForm == "Deck Sign In")
        {
            PantryDeskCore.Services.ReportService.GenerateDeckSignInFormPdf(filePath, foodPantryName);
        }
        else
        {
            PantryDeskCore.Services.ReportService.GenerateRegistrationFormPdf(filePath);
        }
    }

    /// <summary>
    /// Returns null on any database error, so a missing name never blocks building a form. Only the
    /// deck form uses it.
    /// </summary>
    private static string? GetFoodPantryName()
    {
        try
        {
            using var conn = DatabaseManager.GetConnection();
            return ConfigRepository.GetValue(conn, "food_bank_name");
        }
        catch
        {
            return null;
        }
    }

    private void SetStatus(string message, bool success)
    {
        StatusMessage = message;
        StatusIsSuccess = success;
    }

    /// <summary>
    /// Leaves StatusIsSuccess as it was, whereas SetStatus always sets both values.
    /// </summary>
    private void ClearStatus()
    {
        StatusMessage = string.Empty;
    }
}
