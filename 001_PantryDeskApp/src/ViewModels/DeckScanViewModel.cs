/*
 * Drives a barcode scan screen. The trimmed scan text is passed to DeckScanService with today's
 * local date. The result becomes a feedback message, a detail line and a row at the top of a short
 * recent-scans list. The service call runs off the UI thread, and every property and collection
 * change is then posted back to the Avalonia UI thread. Each time the view activates, the food
 * bank name is read from the config table, with a fixed fallback name. The list is capped at
 * MaxRecentScans rows, newest first, and log out is handed to the AppViewModel.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class DeckScanViewModel: ViewModelBase
{
    /// <summary>
    /// Cap on RecentScans; with 10, the eleventh kept scan pushes the oldest row off the end.
    /// </summary>
    private const int MaxRecentScans = 10;

    private readonly AppViewModel _app;
    /// <summary>
    /// One service instance, created with the view model, handles every scan on this screen.
    /// </summary>
    private readonly DeckScanService _deckScanService = new();

    private string _role = string.Empty;
    private string _foodBankName = string.Empty;
    private string _barcodeInput = string.Empty;
    private string _scanFeedback = string.Empty;
    private ScanFeedbackType _scanFeedbackType;
    private string _lastResultDetail = string.Empty;
    private DeckScanResult? _lastResult;

    public DeckScanViewModel(AppViewModel app, string role)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _role = role ?? throw new ArgumentNullException(nameof(role));

        RecentScans = new ObservableCollection<DeckScanHistoryRow>();

        // ProcessScanCommand stays disabled while the input is null, empty or whitespace, so a
        // blank submit does nothing; ExecuteProcessScanAsync still rechecks after trimming.
        var canSubmit = this.WhenAnyValue(x => x.BarcodeInput)
            .Select(input => !string.IsNullOrWhiteSpace(input));

        ProcessScanCommand = ReactiveCommand.CreateFromTask(ExecuteProcessScanAsync, canSubmit);
        LogOutCommand = ReactiveCommand.CreateFromTask(ExecuteLogOutAsync);
        ClearRecentCommand = ReactiveCommand.Create(ExecuteClearRecent);

        // The subscription is added to the activation disposables, so it is disposed on
        // deactivation and a name that arrives later is not applied.
        this.WhenActivated(disposables =>
        {
            // The database read runs through FromAsync, and its result is moved to the main-thread
            // scheduler before it sets the bound FoodBankName.
            var subscription = Observable.FromAsync(LoadFoodBankNameAsync)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(name => FoodBankName = name);
            disposables.Add(subscription);
        });
    }

    public string Role => _role;

    /// <summary>Running build's version for the footer, as in the main shell.</summary>
    public string AppVersionDisplay { get; } = AppVersionProvider.Display;

    public string FoodBankName
    {
        get => _foodBankName;
        private set => this.RaiseAndSetIfChanged(ref _foodBankName, value);
    }

    public string BarcodeInput
    {
        get => _barcodeInput;
        set => this.RaiseAndSetIfChanged(ref _barcodeInput, value);
    }

    public DeckScanResult? LastResult
    {
        get => _lastResult;
        private set => this.RaiseAndSetIfChanged(ref _lastResult, value);
    }

    public string ScanFeedback
    {
        get => _scanFeedback;
        private set => this.RaiseAndSetIfChanged(ref _scanFeedback, value);
    }

    public ScanFeedbackType ScanFeedbackType
    {
        get => _scanFeedbackType;
        private set => this.RaiseAndSetIfChanged(ref _scanFeedbackType, value);
    }

    public string LastResultDetail
    {
        get => _lastResultDetail;
        private set => this.RaiseAndSetIfChanged(ref _lastResultDetail, value);
    }

    public ObservableCollection<DeckScanHistoryRow> RecentScans { get; }

    public ReactiveCommand<Unit, Unit> ProcessScanCommand { get; }

    public ReactiveCommand<Unit, Unit> LogOutCommand { get; }

    public ReactiveCommand<Unit, Unit> ClearRecentCommand { get; }

    /// <summary>
    /// Returns the trimmed food_bank_name config value. A missing or whitespace value, or any
    /// exception while connecting or reading, gives the same fixed fallback, so the header is never
    /// blank.
    /// </summary>
    private static async Task<string> LoadFoodBankNameAsync()
    {
        try
        {
            // Yields first so the caller regains control before the synchronous database work
            // starts.
            await Task.Yield();
            using var conn = DatabaseManager.GetConnection();
            var value = ConfigRepository.GetValue(conn, "food_bank_name");
            return string.IsNullOrWhiteSpace(value) ? "Sample Valley Food Bank" : value.Trim();
        }
        catch
        {
            return "Sample Valley Food Bank";
        }
    }

    private async Task ExecuteProcessScanAsync()
    {
        var input = BarcodeInput?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(input))
            return;

        // ConfigureAwait(false) lets the continuation run on a pool thread, which is why all the
        // bound updates below go through Dispatcher.UIThread.Post.
        var result = await _deckScanService
            .ProcessScanAsync(input, DateOnly.FromDateTime(DateTime.Today))
            .ConfigureAwait(false);

        Dispatcher.UIThread.Post(() =>
        {
            LastResult = result;
            ApplyFeedback(result);
            // Clearing the box readies it for the next scan and disables ProcessScanCommand until
            // new text arrives.
            BarcodeInput = string.Empty;

            // Invalid codes only show the error message and are not added to the history list.
            if (result.Status != DeckScanStatus.InvalidBarcode)
                AddRecentScan(result);
        });
    }

    /// <summary>
    /// Maps each status to a feedback type, a message and a detail line; any status not listed
    /// resets to Idle with empty text.
    /// </summary>
    private void ApplyFeedback(DeckScanResult result)
    {
        switch (result.Status)
        {
            case DeckScanStatus.Success:
                ScanFeedbackType = ScanFeedbackType.Success;
                ScanFeedback = "Recorded.";
                LastResultDetail = FormatSuccessDetail(result.CreatedEvent);
                break;

            case DeckScanStatus.DuplicateToday:
                ScanFeedbackType = ScanFeedbackType.Warning;
                ScanFeedback = "Already recorded today.";
                LastResultDetail = result.HouseholdName ?? string.Empty;
                break;

            case DeckScanStatus.HouseholdNotFound:
                ScanFeedbackType = ScanFeedbackType.Error;
                ScanFeedback = "Household not found.";
                LastResultDetail = string.Empty;
                break;

            case DeckScanStatus.InvalidBarcode:
                ScanFeedbackType = ScanFeedbackType.Error;
                ScanFeedback = "Scan a household or member code (e.g. H00001).";
                LastResultDetail = string.Empty;
                break;

            case DeckScanStatus.Error:
                ScanFeedbackType = ScanFeedbackType.Error;
                ScanFeedback = "Error: " + result.ErrorMessage;
                LastResultDetail = string.Empty;
                break;

            default:
                ScanFeedbackType = ScanFeedbackType.Idle;
                ScanFeedback = string.Empty;
                LastResultDetail = string.Empty;
                break;
        }
    }

    /// <summary>
    /// Builds "name — date and time" for a created event. A null event gives an empty string, and a
    /// household that isn't found shows the word Household. If the database throws, only the
    /// formatted date and time are returned.
    /// </summary>
    private string FormatSuccessDetail(ServiceEvent? createdEvent)
    {
        if (createdEvent is null) return string.Empty;

        try
        {
            using var conn = DatabaseManager.GetConnection();
            var household = HouseholdRepository.GetById(conn, createdEvent.HouseholdId);
            var name = household?.PrimaryName ?? "Household";
            return $"{name} — {ServiceEventDisplayHelper.FormatEventDateAndTime(createdEvent)}";
        }
        catch
        {
            return ServiceEventDisplayHelper.FormatEventDateAndTime(createdEvent);
        }
    }

    /// <summary>
    /// Stamps the row with the current local time and groups BadgeKind as Success, Warning for
    /// DuplicateToday, and Error for every other status. The row is inserted at index 0, then rows
    /// are removed from the end until no more than MaxRecentScans remain.
    /// </summary>
    private void AddRecentScan(DeckScanResult result)
    {
        var item = new DeckScanHistoryRow
        {
            ScanTime = DateTimeOffset.Now,
            HouseholdName = GetHistoryHouseholdName(result),
            StatusBadge = GetStatusBadge(result.Status),
            BadgeKind = result.Status switch
            {
                DeckScanStatus.Success => "Success",
                DeckScanStatus.DuplicateToday => "Warning",
                _ => "Error"
            }
        };

        RecentScans.Insert(0, item);

        while (RecentScans.Count > MaxRecentScans)
            RecentScans.RemoveAt(RecentScans.Count - 1);
    }

    /// <summary>
    /// Duplicates use the name the service returned, or Unknown. Successes look up the household
    /// from the created event, giving Household if it is missing or the database fails. Other
    /// statuses get a fixed label.
    /// </summary>
    private static string GetHistoryHouseholdName(DeckScanResult result)
    {
        if (result.Status == DeckScanStatus.DuplicateToday)
            return result.HouseholdName ?? "Unknown";

        if (result.Status == DeckScanStatus.Success && result.CreatedEvent is not null)
        {
            try
            {
                using var conn = DatabaseManager.GetConnection();
                var household = HouseholdRepository.GetById(conn, result.CreatedEvent.HouseholdId);
                return household?.PrimaryName ?? "Household";
            }
            catch
            {
                return "Household";
            }
        }

        return result.Status switch
        {
            DeckScanStatus.HouseholdNotFound => "Not found",
            DeckScanStatus.InvalidBarcode => "Invalid code",
            DeckScanStatus.Error => "Error",
            _ => "—"
        };
    }

    /// <summary>
    /// Short badge text per status; any unlisted value shows a dash.
    /// </summary>
    private static string GetStatusBadge(DeckScanStatus status) => status switch
    {
        DeckScanStatus.Success => "Recorded",
        DeckScanStatus.DuplicateToday => "Duplicate",
        DeckScanStatus.HouseholdNotFound => "Not found",
        DeckScanStatus.InvalidBarcode => "Invalid",
        DeckScanStatus.Error => "Error",
        _ => "—"
    };

    private void ExecuteClearRecent()
    {
        RecentScans.Clear();
    }

    private Task ExecuteLogOutAsync()
    {
        return _app.LogOutAsync();
    }
}
