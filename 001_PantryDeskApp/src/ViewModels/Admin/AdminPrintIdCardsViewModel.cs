/*
 * Backs the admin tab that generates bulk household ID card PDFs, keeps the return address
 * setting, and lists past print jobs. Changes to the starting code, count or cards per household
 * rebuild a preview line. Printing checks admin rights, normalizes the count, and generates PDF
 * bytes in the background. It then records the job, writes the bytes to a temp file, opens it with
 * the system viewer, and reloads the history and the next starting code. History rows are loaded
 * once into an unfiltered list, and the visible collection and the selection are derived from that
 * list by the filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.Services;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

/// <summary>Admin — PrintIdCards tab (ID card PDF generation).</summary>
public sealed class AdminPrintIdCardsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The default of 64 is eight full pages, the minimum of 8 is one page, and the maximum of 512
    /// is 64 pages, all at BulkIdCardsPerPage IDs per page.
    /// </summary>
    private const int DefaultNumberToPrint = 64;
    private const int MinNumberToPrint = 8;
    private const int MaxNumberToPrint = 512;
    /// <summary>
    /// Used both as the step size for snapping NumberToPrint and as the divisor for the page count
    /// in the preview.
    /// </summary>
    private const int BulkIdCardsPerPage = 8;

    /// <summary>Filter options for Reports-style print history list.</summary>
    public static IReadOnlyList<string> HistoryFilterOptions { get; } =
    [
        "All",
        "Bulk",
        "Individual",
    ];

    private readonly HouseholdProfileService _idCardService = new();
    private readonly IdCardPrintService _printHistoryService = new();
    private readonly IDisposable _printPreviewSubscription;
    private readonly Func<Microsoft.Data.Sqlite.SqliteConnection> _connectionFactory;
    private readonly OverlayModalService _modalService;
    /// <summary>
    /// Every loaded history row, unfiltered; PrintHistory holds only the rows that pass the current
    /// filter.
    /// </summary>
    private List<IdCardPrintHistoryFullViewModel> _allPrintHistoryRows = [];

    public AdminPrintIdCardsViewModel(
        OverlayModalService modalService,
        Func<Microsoft.Data.Sqlite.SqliteConnection>? connectionFactory = null)
    {
        _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));
        // Each use opens a connection inside a using block, so no connection is held between
        // calls.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;

        PrintHistory = [];

        SaveSettingsCommand = ReactiveCommand.Create(ExecuteSaveSettings);

        var canDecrement = this.WhenAnyValue(x => x.CardsPerHousehold)
            .Select(c => c > 1);
        // Mirrors the 1–8 clamp in the CardsPerHousehold setter, so the increment button disables
        // at 8 instead of clicking with no effect.
        var canIncrement = this.WhenAnyValue(x => x.CardsPerHousehold)
            .Select(c => c < 8);
        DecrementCardsPerHouseholdCommand = ReactiveCommand.Create(
            () => { CardsPerHousehold--; },
            canDecrement);
        IncrementCardsPerHouseholdCommand = ReactiveCommand.Create(
            () => { CardsPerHousehold++; },
            canIncrement);

        // Keeps the print button disabled while a PDF is being generated, because IsPrintBusy
        // stays true until the finally block of ExecutePrintIdCardsAsync.
        var canPrint = this.WhenAnyValue(x => x.IsPrintBusy)
            .Select(busy => !busy);
        PrintIdCardsCommand = ReactiveCommand.CreateFromTask(
            ExecutePrintIdCardsAsync,
            canPrint);

        // Delete is enabled only while a history key is selected; ApplyHistoryFilter clears the
        // key when the row is filtered out.
        var hasSelectedHistoryEntry = this.WhenAnyValue(x => x.SelectedHistoryEntryKey)
            .Select(key => !string.IsNullOrEmpty(key));
        RequestDeleteHistoryEntryCommand = ReactiveCommand.Create(
            ExecuteRequestDeleteHistoryEntry,
            hasSelectedHistoryEntry);

        ShowResetAllConfirmCommand = ReactiveCommand.Create(ShowResetAllConfirm);

        // WhenAnyValue emits the current values on subscribe, so the preview is built at
        // construction and after each change to any of the three inputs; the subscription is
        // released in Dispose.
        _printPreviewSubscription = this.WhenAnyValue(
                x => x.StartingCode,
                x => x.NumberToPrint,
                x => x.CardsPerHousehold)
            .Subscribe(_ => UpdatePrintPreview());

        // Settings and history reload on every activation of the view, so data changed elsewhere
        // shows up when the tab is revisited; nothing needs disposing per activation.
        this.WhenActivated(d =>
        {
            LoadSettings();
            RefreshPrintIdCardsTab();
            d(Disposable.Empty);
        });
    }

    // --- Print history ---

    public ObservableCollection<IdCardPrintHistoryFullViewModel> PrintHistory { get; }

    /// <summary>
    /// Counts only the filtered rows, while HasAnyPrintHistory counts all rows; both are computed,
    /// so NotifyPrintHistoryListStateChanged raises them by hand.
    /// </summary>
    public bool HasPrintHistory => PrintHistory.Count > 0;

    public bool HasAnyPrintHistory => _allPrintHistoryRows.Count > 0;

    public bool IsPrintHistoryFilterActive =>
        !string.Equals(HistoryFilter, "All", StringComparison.Ordinal);

    /// <summary>True when a non-All filter is active and history has entries.</summary>
    public bool IsPrintHistoryFiltered => IsPrintHistoryFilterActive && HasAnyPrintHistory;

    public string HistoryFilter
    {
        get => _historyFilter;
        set
        {
            // The derived flags and the visible list are refreshed on every set, even when the
            // value has not changed.
            this.RaiseAndSetIfChanged(ref _historyFilter, value);
            this.RaisePropertyChanged(nameof(IsPrintHistoryFilterActive));
            this.RaisePropertyChanged(nameof(IsPrintHistoryFiltered));
            ApplyHistoryFilter();
        }
    }

    public string? SelectedHistoryEntryKey
    {
        get => _selectedHistoryEntryKey;
        private set
        {
            this.RaiseAndSetIfChanged(ref _selectedHistoryEntryKey, value);
            this.RaisePropertyChanged(nameof(SelectedHistoryEntry));
        }
    }

    /// <summary>
    /// Looks in the visible list first and falls back to the full list, so a selected row still
    /// resolves while the filter is being reapplied.
    /// </summary>
    public IdCardPrintHistoryFullViewModel? SelectedHistoryEntry =>
        string.IsNullOrEmpty(_selectedHistoryEntryKey)
            ? null
            : PrintHistory.FirstOrDefault(r => r.SelectionKey == _selectedHistoryEntryKey)
              ?? _allPrintHistoryRows.FirstOrDefault(r => r.SelectionKey == _selectedHistoryEntryKey);

    public void SelectHistoryEntry(string? selectionKey)
    {
        // RaiseAndSetIfChanged would not notify for an unchanged key, so the row is re-raised
        // here; after a reload the same key maps to a new row object.
        if (_selectedHistoryEntryKey == selectionKey)
        {
            this.RaisePropertyChanged(nameof(SelectedHistoryEntry));
            return;
        }

        SelectedHistoryEntryKey = selectionKey;
    }

    public void ClearHistorySelection() =>
        SelectHistoryEntry(null);

    private string? _selectedHistoryEntryKey;

    // --- Settings ---

    public string IdCardReturnAddress
    {
        get => _idCardReturnAddress;
        set => this.RaiseAndSetIfChanged(ref _idCardReturnAddress, value);
    }

    public string SettingsStatusMessage
    {
        get => _settingsStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _settingsStatusMessage, value);
    }

    public bool SettingsStatusIsSuccess
    {
        get => _settingsStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _settingsStatusIsSuccess, value);
    }

    // --- Bulk print ---

    public int StartingCode
    {
        get => _startingCode;
        set => this.RaiseAndSetIfChanged(ref _startingCode, Math.Clamp(value, 1, 99999));
    }

    /// <summary>Steps of ±8 snap to the next multiple of 8 (8 IDs per print page).</summary>
    public int NumberToPrint
    {
        get => _numberToPrint;
        set
        {
            // CommitNumberToPrint sets this flag so that a normalized value is stored as is;
            // otherwise a typed 0 normalized to 8 would look like a +8 step and
            // SnapNumberToPrintUp(0) would give 16.
            if (_suppressNumberToPrintStepDetection)
            {
                this.RaiseAndSetIfChanged(ref _numberToPrint, value);
                return;
            }

            var current = _numberToPrint;
            if (current == value)
                return;

            // Only a change of exactly ±8, as from a spinner step, is snapped. For example,
            // current 61 stepped to 69 becomes SnapUp(61) = 64, and 61 stepped to 53 becomes
            // SnapDown(61) = 56. Any other typed value is stored unchanged until it is committed.
            var delta = value - current;
            if (Math.Abs(delta) == BulkIdCardsPerPage)
                value = delta > 0
                    ? SnapNumberToPrintUp(current)
                    : SnapNumberToPrintDown(current);

            this.RaiseAndSetIfChanged(ref _numberToPrint, value);
        }
    }

    /// <summary>Normalizes to a multiple of 8 within 8–512.</summary>
    public void CommitNumberToPrint(int? rawOverride = null)
    {
        _suppressNumberToPrintStepDetection = true;
        try
        {
            // A caller can pass the raw typed value through rawOverride; otherwise the current
            // value is normalized, and the suppressed setter keeps the result exact.
            NumberToPrint = NormalizeBulkPrintCount(rawOverride ?? NumberToPrint);
        }
        finally
        {
            _suppressNumberToPrintStepDetection = false;
        }
    }

    /// <summary>
    /// Computed on each read and never raised, so views that show it must refresh through other
    /// properties.
    /// </summary>
    public int EndCode => StartingCode + NumberToPrint - 1;

    public int CardsPerHousehold
    {
        get => _cardsPerHousehold;
        set => this.RaiseAndSetIfChanged(ref _cardsPerHousehold, Math.Clamp(value, 1, 8));
    }

    public string PrintPreviewText
    {
        get => _printPreviewText;
        private set => this.RaiseAndSetIfChanged(ref _printPreviewText, value);
    }

    public string PrintStatusMessage
    {
        get => _printStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _printStatusMessage, value);
    }

    public bool PrintStatusIsSuccess
    {
        get => _printStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _printStatusIsSuccess, value);
    }

    public bool IsPrintBusy
    {
        get => _isPrintBusy;
        private set => this.RaiseAndSetIfChanged(ref _isPrintBusy, value);
    }

    // --- Settings backing ---
    private string _idCardReturnAddress = string.Empty;
    private string _settingsStatusMessage = string.Empty;
    private bool _settingsStatusIsSuccess;

    // --- Print backing ---
    private int _startingCode = 1;
    private int _numberToPrint = DefaultNumberToPrint;
    private int _cardsPerHousehold = 1;
    private string _printPreviewText = string.Empty;
    private string _printStatusMessage = string.Empty;
    private bool _printStatusIsSuccess;
    private bool _isPrintBusy;
    private bool _suppressNumberToPrintStepDetection;

    // --- Print history backing ---
    private string _historyFilter = "All";
    private string _historyStatusMessage = string.Empty;
    private bool _historyStatusIsSuccess;

    public string HistoryStatusMessage
    {
        get => _historyStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _historyStatusMessage, value);
    }

    public bool HistoryStatusIsSuccess
    {
        get => _historyStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _historyStatusIsSuccess, value);
    }

    // --- Commands ---

    public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> DecrementCardsPerHouseholdCommand { get; }
    public ReactiveCommand<Unit, Unit> IncrementCardsPerHouseholdCommand { get; }
    public ReactiveCommand<Unit, Unit> PrintIdCardsCommand { get; }
    public ReactiveCommand<Unit, Unit> RequestDeleteHistoryEntryCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowResetAllConfirmCommand { get; }

    public void RefreshPrintIdCardsTab()
    {
        try
        {
            // The cursor is refreshed first, which reruns the preview through the subscription.
            // Any failure in these steps, including the cursor lookup, is shown as a history
            // status message.
            RefreshBulkCursor();
            LoadPrintHistory();
            ClearHistorySelection();
            UpdatePrintPreview();
        }
        catch (Exception ex)
        {
            SetHistoryStatus($"Could not load print history: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Goes through the StartingCode setter, so the value from the service is clamped to 1–99999.
    /// </summary>
    private void RefreshBulkCursor() =>
        StartingCode = _printHistoryService.GetDefaultStartingCode();

    private void LoadSettings()
    {
        try
        {
            using var conn = _connectionFactory();
            // When the config key is missing, the fixed placeholder address is shown instead.
            IdCardReturnAddress = ConfigRepository.GetValue(conn, "id_card_return_address")
                                  ?? "100 Sample Road, Exampletown, XX 00000";
        }
        catch (Exception ex)
        {
            SetSettingsStatus($"Could not load ID card settings: {ex.Message}", false);
        }
    }

    private void LoadPrintHistory()
    {
        _allPrintHistoryRows = _printHistoryService.ListFullIdCardPrintHistory()
            .Select(entry => new IdCardPrintHistoryFullViewModel(entry))
            .ToList();
        ApplyHistoryFilter();
    }

    private void ApplyHistoryFilter()
    {
        PrintHistory.Clear();

        foreach (var row in _allPrintHistoryRows)
        {
            if (MatchesHistoryFilter(row))
                PrintHistory.Add(row);
        }

        // Drops a selection whose row the new filter hides, so the delete command never acts on a
        // row the list does not show.
        if (!string.IsNullOrEmpty(_selectedHistoryEntryKey)
            && PrintHistory.All(r => r.SelectionKey != _selectedHistoryEntryKey))
            ClearHistorySelection();

        NotifyPrintHistoryListStateChanged();
    }

    private void NotifyPrintHistoryListStateChanged()
    {
        this.RaisePropertyChanged(nameof(HasPrintHistory));
        this.RaisePropertyChanged(nameof(HasAnyPrintHistory));
        this.RaisePropertyChanged(nameof(IsPrintHistoryFiltered));
    }

    /// <summary>
    /// Any filter text other than Bulk or Individual shows every row.
    /// </summary>
    private bool MatchesHistoryFilter(IdCardPrintHistoryFullViewModel row) =>
        HistoryFilter switch
        {
            "Bulk" => row.IsBulk,
            "Individual" => !row.IsBulk,
            _ => true,
        };

    /// <summary>
    /// Searches the full list rather than the filtered one, so a selected row is still found
    /// whatever filter is active.
    /// </summary>
    private IdCardPrintHistoryFullViewModel? FindHistoryRow(string? selectionKey) =>
        string.IsNullOrEmpty(selectionKey)
            ? null
            : _allPrintHistoryRows.FirstOrDefault(r => r.SelectionKey == selectionKey);

    private void UpdatePrintPreview()
    {
        var end = EndCode;
        // Example: StartingCode 99990 with NumberToPrint 16 gives an end of 100005, so a warning
        // replaces the preview.
        if (end > 99999)
        {
            PrintPreviewText = "Range exceeds maximum household code (99999). Reduce number to print.";
            return;
        }

        var start = FormatHouseholdCode(StartingCode);
        var finish = FormatHouseholdCode(end);
        // Example: start 1, count 64, two cards per household gives "H00001 – H00064 (64
        // households, 128 cards, 8 pages)".
        var cardCount = NumberToPrint * CardsPerHousehold;
        var cardsWord = cardCount == 1 ? "1 card" : $"{cardCount} cards";
        var householdsWord = NumberToPrint == 1 ? "1 household" : $"{NumberToPrint} households";
        // Integer division counts whole pages of eight households each.
        var printPages = NumberToPrint / BulkIdCardsPerPage;
        var pagesWord = printPages == 1 ? "1 page" : $"{printPages} pages";
        PrintPreviewText = $"Will print {start} – {finish} ({householdsWord}, {cardsWord}, {pagesWord})";
    }

    private static int NormalizeBulkPrintCount(int raw)
    {
        // Values below 8 become 8 and values above 512 become 512. Anything in range that is not a
        // multiple of 8 rounds up, so 13 becomes (13+7)/8*8 = 16.
        if (raw < MinNumberToPrint)
            return MinNumberToPrint;
        if (raw > MaxNumberToPrint)
            return MaxNumberToPrint;

        if (raw % BulkIdCardsPerPage == 0)
            return raw;

        return (raw + BulkIdCardsPerPage - 1) / BulkIdCardsPerPage * BulkIdCardsPerPage;
    }

    private static int SnapNumberToPrintUp(int from)
    {
        // From a multiple of 8 this moves one page up, capped at 512; from any other value it
        // rounds up to the next multiple. For example, 64 becomes 72 and 61 becomes 64.
        var clamped = Math.Clamp(from, MinNumberToPrint, MaxNumberToPrint);
        if (clamped % BulkIdCardsPerPage == 0)
            return Math.Min(clamped + BulkIdCardsPerPage, MaxNumberToPrint);

        return Math.Min(
            (clamped + BulkIdCardsPerPage - 1) / BulkIdCardsPerPage * BulkIdCardsPerPage,
            MaxNumberToPrint);
    }

    private static int SnapNumberToPrintDown(int from)
    {
        // From a multiple of 8 this moves one page down, floored at 8; from any other value it
        // rounds down. For example, 64 becomes 56, 61 becomes 56 and 8 stays 8.
        var clamped = Math.Clamp(from, MinNumberToPrint, MaxNumberToPrint);
        if (clamped % BulkIdCardsPerPage == 0)
            return Math.Max(clamped - BulkIdCardsPerPage, MinNumberToPrint);

        return Math.Max(clamped / BulkIdCardsPerPage * BulkIdCardsPerPage, MinNumberToPrint);
    }

    private void ExecuteSaveSettings()
    {
        try
        {
            // RequireAdmin signals denial by throwing UnauthorizedAccessException, which becomes a
            // status message here; other exceptions from it propagate.
            PermissionChecker.RequireAdmin();
        }
        catch (UnauthorizedAccessException)
        {
            SetSettingsStatus("This action requires Admin privileges.", false);
            return;
        }

        try
        {
            using var conn = _connectionFactory();
            // The address is trimmed before it is stored, and the stored value is read back by
            // LoadSettings on the next activation.
            ConfigRepository.SetValue(conn, "id_card_return_address", IdCardReturnAddress.Trim());
            SetSettingsStatus("ID card settings saved.", true);
        }
        catch (Exception ex)
        {
            SetSettingsStatus($"Could not save ID card settings: {ex.Message}", false);
        }
    }

    private async Task ExecutePrintIdCardsAsync()
    {
        // Clears the status from the previous run before any check, so each outcome replaces the
        // old message.
        await Dispatcher.UIThread.InvokeAsync(ClearPrintStatus);

        try
        {
            PermissionChecker.RequireAdmin();
        }
        catch (UnauthorizedAccessException)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
                SetPrintStatus("This action requires Admin privileges.", false));
            return;
        }

        // The count is normalized before EndCode is read, so the range checked and printed matches
        // what the preview shows once committed.
        CommitNumberToPrint();
        var endCode = EndCode;
        if (endCode > 99999)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
                SetPrintStatus("Range exceeds maximum household code (99999).", false));
            return;
        }

        if (NumberToPrint > 10000)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
                SetPrintStatus($"Range too large (max {10000:N0} IDs).", false));
            return;
        }

        // Snapshot of the inputs taken before the first await, so edits made while the PDF is
        // generated do not change the range printed or recorded.
        var startCode = StartingCode;
        var cardsPerHousehold = CardsPerHousehold;

        IsPrintBusy = true;

        string? tempPath = null;
        var pdfGenerated = false;
        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is
            // why later status and busy updates are sent through Dispatcher.UIThread.
            var pdfBytes = await _idCardService
                .GenerateBulkIdCardsPdfAsync(startCode, endCode, cardsPerHousehold)
                .ConfigureAwait(false);

            // Set before the history record is written, so a failure in recording or later steps
            // still triggers a refresh of the cursor and the history.
            pdfGenerated = true;
            _printHistoryService.RecordBulkPrint(startCode, endCode, cardsPerHousehold);
            // A fresh GUID in each file name keeps repeated prints from overwriting a file a
            // viewer may still have open.
            tempPath = Path.Combine(Path.GetTempPath(), $"IdCards_{Guid.NewGuid():N}.pdf");
            await File.WriteAllBytesAsync(tempPath, pdfBytes).ConfigureAwait(false);

            // With UseShellExecute the OS opens the file in the default handler for .pdf files.
            var opened = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true,
            });

            if (opened == null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetPrintStatus(
                        $"Could not open PDF for printing. File saved to:\n{tempPath}", false));
                // Clearing the path keeps the saved file on disk for the path quoted in the
                // message.
                tempPath = null;
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetPrintStatus(
                        "PDF opened in default viewer. Use File > Print or Ctrl+P to print.",
                        true));
            }
        }
        catch (Exception ex)
        {
            if (pdfGenerated)
            {
                await Dispatcher.UIThread.InvokeAsync(RefreshPrintIdCardsTab);
            }

            // If the bytes reached disk, the message points the user to the file and the path is
            // cleared so the file is kept.
            if (tempPath != null && File.Exists(tempPath))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetPrintStatus(
                        $"Could not open PDF for printing. File saved to:\n{tempPath}\n\nError: {ex.Message}",
                        false));
                tempPath = null;
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetPrintStatus($"Error preparing ID cards: {ex.Message}", false));
            }
        }
        finally
        {
            // Runs on the UI thread because the code above may resume on a thread-pool thread
            // after ConfigureAwait(false).
            await Dispatcher.UIThread.InvokeAsync(() => IsPrintBusy = false);
        }

        if (pdfGenerated)
        {
            // Reloading after success advances StartingCode to the service's next default and
            // shows the new job in the history list.
            await Dispatcher.UIThread.InvokeAsync(RefreshPrintIdCardsTab);
        }

        // A path shown for printing by hand is not cleaned up.
        if (tempPath != null)
            ScheduleTempFileCleanup(tempPath);
    }

    private void ExecuteRequestDeleteHistoryEntry()
    {
        if (string.IsNullOrEmpty(SelectedHistoryEntryKey))
            return;

        // The row is captured now, so the confirmation callback deletes this row even if the
        // selection changes while the dialog is open.
        var entry = FindHistoryRow(SelectedHistoryEntryKey);
        if (entry == null)
            return;

        try
        {
            PermissionChecker.RequireAdmin();
        }
        catch (UnauthorizedAccessException)
        {
            SetHistoryStatus("This action requires Admin privileges.", false);
            return;
        }

        var message = $"Delete print job {entry.RangeDisplay} ({entry.PrintedAtDisplay}) from history?";
        // The deletion itself runs only if the user confirms in the overlay dialog.
        _modalService.ShowIdCardPrintDeleteConfirm(
            message,
            entry.IsBulk,
            () => DeleteHistoryEntryAsync(entry));
    }

    /// <summary>
    /// Admin rights are checked again here because the confirmation can be accepted some time after
    /// the request was checked.
    /// </summary>
    private async Task DeleteHistoryEntryAsync(IdCardPrintHistoryFullViewModel entry)
    {
        try
        {
            PermissionChecker.RequireAdmin();
        }
        catch (UnauthorizedAccessException)
        {
            SetHistoryStatus("This action requires Admin privileges.", false);
            return;
        }

        try
        {
            if (entry.IsBulk)
            {
                // Bulk rows are removed by batch id, and individual rows by household line, which
                // reports failure through its return value.
                _printHistoryService.DeleteBatch(entry.EntryId);
            }
            else if (!_printHistoryService.DeleteHouseholdLine(entry.EntryId))
            {
                SetHistoryStatus("Could not delete this print record.", false);
                return;
            }

            // Clears the selection before reloading, since the deleted row's key no longer matches
            // any row.
            ClearHistorySelection();
            RefreshPrintIdCardsTab();
            SetHistoryStatus("Print job deleted.", true);
        }
        catch (Exception ex)
        {
            SetHistoryStatus($"Could not delete print job: {ex.Message}", false);
        }
        finally
        {
            // The dialog is hidden in every outcome, including the early return after a failed
            // household-line delete.
            _modalService.HideIdCardPrintDeleteConfirm();
        }

        // Both handlers are synchronous underneath, but they return Task to fit the dialog's
        // callback.
        await Task.CompletedTask;
    }

    private void ShowResetAllConfirm()
    {
        try
        {
            PermissionChecker.RequireAdmin();
        }
        catch (UnauthorizedAccessException)
        {
            SetHistoryStatus("This action requires Admin privileges.", false);
            return;
        }

        // ExecuteResetAllAsync is handed to the dialog, so the history is cleared only after the
        // user confirms.
        _modalService.ShowIdCardPrintResetAllConfirm(ExecuteResetAllAsync);
    }

    private async Task ExecuteResetAllAsync()
    {
        try
        {
            // A denial here throws inside the try block, so it is reported through the generic
            // reset failure message rather than the admin message.
            PermissionChecker.RequireAdmin();
            _printHistoryService.ResetAllHistory();
            RefreshPrintIdCardsTab();
            SetHistoryStatus("All ID card print history cleared.", true);
        }
        catch (Exception ex)
        {
            SetHistoryStatus($"Could not reset print history: {ex.Message}", false);
        }
        finally
        {
            _modalService.HideIdCardPrintResetAllConfirm();
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// The file is deleted in the background after ten seconds, which gives the viewer time to open
    /// it; any delete error is ignored.
    /// </summary>
    private static void ScheduleTempFileCleanup(string tempPath)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(10_000).ConfigureAwait(false);
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                /* best-effort */
            }
        });
    }

    /// <summary>
    /// Pads to five digits with an H prefix, so 42 becomes "H00042" and 99999 becomes "H99999".
    /// </summary>
    private static string FormatHouseholdCode(int codeNum) =>
        $"H{codeNum:D5}";

    private void SetSettingsStatus(string message, bool success)
    {
        SettingsStatusMessage = message;
        SettingsStatusIsSuccess = success;
    }

    private void ClearPrintStatus()
    {
        PrintStatusMessage = string.Empty;
        PrintStatusIsSuccess = false;
    }

    private void SetPrintStatus(string message, bool success)
    {
        PrintStatusMessage = message;
        PrintStatusIsSuccess = success;
    }

    private void SetHistoryStatus(string message, bool success)
    {
        HistoryStatusMessage = message;
        HistoryStatusIsSuccess = success;
    }

    /// <summary>
    /// Releases only the preview subscription made in the constructor; the commands and activation
    /// hooks are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _printPreviewSubscription.Dispose();
    }
}
