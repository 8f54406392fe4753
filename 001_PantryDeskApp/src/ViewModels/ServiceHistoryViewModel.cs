/*
 * Backs a service history screen: it loads service events from a SQLite database, filters them by
 * date range, event type, visit type and status, sorts them in memory and shows summary counts. On
 * activation it first fills the event-type and visit-type filter lists from the distinct values in
 * the database, then loads events. After that, any change to the six filter properties is
 * throttled by 300 ms and starts a reload. Database work runs on the thread pool through Task.Run,
 * and collection and property updates are sent to the UI thread through the dispatcher. Selection
 * is tracked by event id, so it survives a resort or reload when the row still exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using PantryDeskApp.Helpers;
using PantryDeskApp.Models;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class ServiceHistoryViewModel : ViewModelBase
{
    /// <summary>
    /// Config keys for the reporting period start month and day. ReadConfigInt falls back to 1 for
    /// each, so a missing row gives a period starting on January 1.
    /// </summary>
    private const string ConfigKeyResetMonth = "reporting_period_start_month";
    private const string ConfigKeyResetDay = "reporting_period_start_day";
    /// <summary>
    /// A comparison with NULL is never true in SQL, so NULL event types are dropped along with
    /// blank and whitespace-only ones. Both readers call GetString without a null check.
    /// </summary>
    private const string DistinctEventTypesSql = "SELECT DISTINCT event_type FROM service_events WHERE TRIM(event_type) != '' ORDER BY event_type";
    private const string DistinctVisitTypesSql = "SELECT DISTINCT visit_type FROM service_events WHERE visit_type IS NOT NULL AND TRIM(visit_type) != '' ORDER BY visit_type";

    private readonly AppViewModel _app;
    private readonly ServiceEventEditorService _editorService = new();

    /// <summary>
    /// Must match one of the DateRangeOptions strings and the switch in ResolveDateRange; any other
    /// string is treated as "This Year".
    /// </summary>
    private string _selectedDateRange = "This Year";
    /// <summary>
    /// The custom range defaults to three months before today through today.
    /// </summary>
    private DateTimeOffset _customStartDate = new(DateTime.Today.AddMonths(-3));
    private DateTimeOffset _customEndDate = new(DateTime.Today);
    private string _selectedEventType = "All";
    private string _selectedVisitType = "All";
    private string _selectedStatus = "All";
    private int? _selectedEventId;
    /// <summary>
    /// "EventDate" has no case of its own in SortRows, so it uses the default order of date, then
    /// time, then id; together with _sortDescending this starts the list newest first.
    /// </summary>
    private string _sortColumn = "EventDate";
    private bool _sortDescending = true;
    private bool _isLoading;
    /// <summary>
    /// Unsorted rows from the last load. ApplySortToCollection rebuilds Events from this list, so
    /// sorting never queries the database again.
    /// </summary>
    private List<ServiceEventRow> _loadedRows = new();
    private int _summaryUniqueHouseholds;
    private int _summaryTotalPeople;
    private int _summaryCompletedServices;
    private int _summaryManualDeckTotal;

    public ServiceHistoryViewModel(AppViewModel app)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        Events = new ObservableCollection<ServiceEventRow>();
        DateRangeOptions = new ObservableCollection<string>
        {
            "This Year",
            "Last Year",
            "Past Year",
            "This Month",
            "Last Month",
            "Custom"
        };
        EventTypeOptions = new ObservableCollection<string> { "All" };
        VisitTypeOptions = new ObservableCollection<string> { "All" };
        StatusOptions = new ObservableCollection<string>
        {
            "All",
            "Completed",
            "Cancelled",
            "No Show"
        };

        // Edit and Open Profile are enabled only while an event id is selected.
        var hasSelection = this.WhenAnyValue(x => x.SelectedEventId).Select(id => id.HasValue);
        SortCommand = ReactiveCommand.Create<string>(ExecuteSort);
        EditEventCommand = ReactiveCommand.CreateFromTask(ExecuteEditEventAsync, hasSelection);
        CreateEventCommand = ReactiveCommand.CreateFromTask(ExecuteCreateEventAsync);
        // Passes the selected row's household id to the app-level command and subscribes so that
        // the command actually runs.
        OpenProfileCommand = ReactiveCommand.Create(() => { _app.OpenProfileCommand.Execute(SelectedEvent!.HouseholdId).Subscribe(); }, hasSelection);

        // Subscriptions added here are disposed when the view deactivates and are created again on
        // the next activation.
        this.WhenActivated(disposables =>
        {
            // Filter options load before the first event load, so an unknown saved selection is
            // reset to "All" before events are queried.
            disposables.Add(Observable
                .FromAsync(LoadFilterOptionsAsync)
                .SelectMany(_ => Observable.FromAsync(LoadEventsAsync))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => { }, ex => System.Diagnostics.Debug.WriteLine(ex)));

            // WhenAnyValue emits the current values when it subscribes, so this also triggers one
            // load about 300 ms after activation. Resetting a filter to "All" in
            // LoadFilterOptionsAsync flows through here as well.
            disposables.Add(this.WhenAnyValue(
                    x => x.SelectedDateRange,
                    x => x.CustomStartDate,
                    x => x.CustomEndDate,
                    x => x.SelectedEventType,
                    x => x.SelectedVisitType,
                    x => x.SelectedStatus)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .SelectMany(_ => Observable.FromAsync(LoadEventsAsync))
                .Subscribe(_ => { }, ex => System.Diagnostics.Debug.WriteLine(ex)));
        });
    }

    public ObservableCollection<string> DateRangeOptions { get; }

    public string SelectedDateRange
    {
        get => _selectedDateRange;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedDateRange, value);
            // IsCustomRange is derived from this property, so the view is told to re-read it.
            this.RaisePropertyChanged(nameof(IsCustomRange));
        }
    }

    public bool IsCustomRange => string.Equals(SelectedDateRange, "Custom", StringComparison.Ordinal);

    public DateTimeOffset CustomStartDate
    {
        get => _customStartDate;
        set
        {
            this.RaiseAndSetIfChanged(ref _customStartDate, value);
            this.RaisePropertyChanged(nameof(CustomStartDateLocal));
        }
    }

    /// <summary>
    /// Date-only view of CustomStartDate for a date picker. Null is ignored. A picked value such as
    /// 2:30 PM on a given day is stored as midnight local time on that day, with the local UTC
    /// offset.
    /// </summary>
    public DateTime? CustomStartDateLocal
    {
        get => _customStartDate.DateTime;
        set
        {
            if (value.HasValue)
            {
                CustomStartDate = new DateTimeOffset(DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local));
            }
        }
    }

    public DateTimeOffset CustomEndDate
    {
        get => _customEndDate;
        set
        {
            this.RaiseAndSetIfChanged(ref _customEndDate, value);
            this.RaisePropertyChanged(nameof(CustomEndDateLocal));
        }
    }

    public DateTime? CustomEndDateLocal
    {
        get => _customEndDate.DateTime;
        set
        {
            if (value.HasValue)
            {
                CustomEndDate = new DateTimeOffset(DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local));
            }
        }
    }

    public string SelectedEventType
    {
        get => _selectedEventType;
        set => this.RaiseAndSetIfChanged(ref _selectedEventType, value);
    }

    public string SelectedVisitType
    {
        get => _selectedVisitType;
        set => this.RaiseAndSetIfChanged(ref _selectedVisitType, value);
    }

    public string SelectedStatus
    {
        get => _selectedStatus;
        set => this.RaiseAndSetIfChanged(ref _selectedStatus, value);
    }

    public ObservableCollection<string> EventTypeOptions { get; }

    public ObservableCollection<string> VisitTypeOptions { get; }

    public ObservableCollection<string> StatusOptions { get; }

    public ObservableCollection<ServiceEventRow> Events { get; }

    /// <summary>
    /// Computed from Events and not raised by the collection itself; ApplySortToCollection raises
    /// it after each rebuild.
    /// </summary>
    public bool HasEvents => Events.Count > 0;

    /// <summary>Selected service event id (<see cref="ServiceEventRow.ServiceEventId"/>).</summary>
    public int? SelectedEventId
    {
        get => _selectedEventId;
        private set => this.RaiseAndSetIfChanged(ref _selectedEventId, value);
    }

    /// <summary>
    /// Looks the id up in the current Events, so it returns null once a reload no longer contains
    /// that event.
    /// </summary>
    public ServiceEventRow? SelectedEvent
    {
        get
        {
            if (SelectedEventId is not { } id)
            {
                return null;
            }

            return Events.FirstOrDefault(r => r.ServiceEventId == id);
        }
    }

    /// <summary>
    /// SelectedEvent is raised even when the id is unchanged, because a reload may have replaced
    /// the row object for the same id.
    /// </summary>
    public void SelectEvent(int? serviceEventId)
    {
        if (_selectedEventId == serviceEventId)
        {
            this.RaisePropertyChanged(nameof(SelectedEvent));

            return;
        }

        SelectedEventId = serviceEventId;
        this.RaisePropertyChanged(nameof(SelectedEvent));
    }

    public void ClearEventSelection() => SelectEvent(null);

    public string SortColumn
    {
        get => _sortColumn;
        private set => this.RaiseAndSetIfChanged(ref _sortColumn, value);
    }

    public bool SortDescending
    {
        get => _sortDescending;
        private set => this.RaiseAndSetIfChanged(ref _sortDescending, value);
    }

    /// <summary>When true, <see cref="Events"/> is still loading from the database.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public int SummaryUniqueHouseholds
    {
        get => _summaryUniqueHouseholds;
        private set => this.RaiseAndSetIfChanged(ref _summaryUniqueHouseholds, value);
    }

    public int SummaryTotalPeople
    {
        get => _summaryTotalPeople;
        private set => this.RaiseAndSetIfChanged(ref _summaryTotalPeople, value);
    }

    /// <summary>Completed service events.</summary>
    public int SummaryCompletedServices
    {
        get => _summaryCompletedServices;
        private set => this.RaiseAndSetIfChanged(ref _summaryCompletedServices, value);
    }

    public int SummaryManualDeckTotal
    {
        get => _summaryManualDeckTotal;
        private set => this.RaiseAndSetIfChanged(ref _summaryManualDeckTotal, value);
    }

    public ReactiveCommand<string, Unit> SortCommand { get; }

    public ReactiveCommand<Unit, Unit> EditEventCommand { get; }

    public ReactiveCommand<Unit, Unit> CreateEventCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenProfileCommand { get; }

    /// <summary>
    /// Returns an empty string for every column except the sorted one, which gets ▼ when descending
    /// and ▲ when ascending.
    /// </summary>
    public string SortIndicator(string columnName)
    {
        if (!string.Equals(SortColumn, columnName, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        return SortDescending ? "▼" : "▲";
    }

    private async Task LoadFilterOptionsAsync()
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, so the bound
        // collections are only changed inside InvokeAsync.
        var (eventTypes, visitTypes) = await Task.Run(LoadDistinctFilterOptionsFromDatabase).ConfigureAwait(false);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            EventTypeOptions.Clear();
            EventTypeOptions.Add("All");
            foreach (var t in eventTypes)
            {
                EventTypeOptions.Add(t);
            }

            // A selection that no longer exists in the database falls back to "All"; this property
            // change triggers the throttled reload.
            if (!EventTypeOptions.Contains(SelectedEventType))
            {
                SelectedEventType = "All";
            }

            VisitTypeOptions.Clear();
            VisitTypeOptions.Add("All");
            foreach (var v in visitTypes)
            {
                VisitTypeOptions.Add(v);
            }

            if (!VisitTypeOptions.Contains(SelectedVisitType))
            {
                SelectedVisitType = "All";
            }
        });
    }

    /// <summary>
    /// Both queries share one opened connection.
    /// </summary>
    private static (List<string> EventTypes, List<string> VisitTypes) LoadDistinctFilterOptionsFromDatabase()
    {
        using var connection = DatabaseManager.GetConnection();
        DatabaseManager.OpenWithForeignKeys(connection);

        var eventTypes = new List<string>();
        using (var cmd = new SqliteCommand(DistinctEventTypesSql, connection))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                var raw = reader.GetString(0);
                // Event types are stored in display form, and ResolveEventTypeFilter maps them
                // back with GetEventTypeFromDisplay. Visit types stay raw, so their filter passes
                // through unchanged.
                eventTypes.Add(ServiceEventDisplayHelper.FormatEventTypeForDisplay(raw));
            }
        }

        var visitTypes = new List<string>();
        using (var cmd = new SqliteCommand(DistinctVisitTypesSql, connection))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                visitTypes.Add(reader.GetString(0));
            }
        }

        return (eventTypes, visitTypes);
    }

    private async Task LoadEventsAsync()
    {
        // This set is marshalled to the UI thread. The reset in finally is always
        // marshalled to the UI thread, even when the load throws.
        await Dispatcher.UIThread.InvokeAsync(() => IsLoading = true);
        try
        {
            // Runs on a thread-pool thread and reads the filter properties from there; only the
            // results are applied on the UI thread.
            var (rows, summary) = await Task.Run(LoadEventsAndSummaryFromDatabase).ConfigureAwait(false);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SummaryUniqueHouseholds = summary.UniqueHouseholds;
                SummaryTotalPeople = summary.TotalPeople;
                SummaryCompletedServices = summary.CompletedServices;
                SummaryManualDeckTotal = summary.ManualDeckTotal;
                // The rows are replaced before sorting so that ApplySortToCollection works on the
                // new data.
                _loadedRows = rows;
                ApplySortToCollection();
            });
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsLoading = false);
        }
    }

    /// <summary>
    /// Returns the sorted-later row list plus four summary counts for the resolved date range.
    /// </summary>
    private (List<ServiceEventRow> Rows, (int UniqueHouseholds, int TotalPeople, int CompletedServices, int ManualDeckTotal) Summary)
        LoadEventsAndSummaryFromDatabase()
    {
        var (fromDate, toDate) = ResolveDateRange();
        // A reversed custom range still works. For example, a start of March 10 and an end of
        // February 1 becomes February 1 through March 10.
        if (fromDate > toDate)
        {
            (fromDate, toDate) = (toDate, fromDate);
        }

        var eventType = ResolveEventTypeFilter();
        var visitType = ResolveVisitTypeFilter();
        var status = ResolveStatusFilter();

        using var connection = DatabaseManager.GetConnection();
        var events = ServiceEventRepository.GetFiltered(connection, fromDate, toDate, eventType, visitType, status);
        // The statistics receive only the date bounds, as midnight DateTimes. The summary counts
        // therefore ignore the type and status filters that apply to the rows.
        var from = fromDate.ToDateTime(TimeOnly.MinValue);
        var to = toDate.ToDateTime(TimeOnly.MinValue);
        var stats = StatisticsService.GetStatsForDateRange(connection, from, to);
        var rows = ServiceEventRowBuilder.Build(events);

        return (
            rows,
            (
                stats.UniqueHouseholdsServed,
                stats.TotalPeople,
                stats.CompletedServices,
                stats.DeckTotal));
    }

    /// <summary>
    /// "Custom" uses the picker dates as they are. Every other option asks ReportingPeriodHelper
    /// for bounds relative to the configured period start, and an unrecognized option maps to
    /// ThisYear.
    /// </summary>
    private (DateOnly From, DateOnly To) ResolveDateRange()
    {
        if (string.Equals(SelectedDateRange, "Custom", StringComparison.Ordinal))
        {
            return (DateOnly.FromDateTime(CustomStartDate.DateTime), DateOnly.FromDateTime(CustomEndDate.DateTime));
        }

        var (resetMonth, resetDay) = LoadReportingPeriodStartFromConfig();

        var period = SelectedDateRange switch
        {
            "This Year" => ReportingPeriod.ThisYear,
            "Last Year" => ReportingPeriod.LastYear,
            "Past Year" => ReportingPeriod.PastYear,
            "This Month" => ReportingPeriod.ThisMonth,
            "Last Month" => ReportingPeriod.LastMonth,
            _ => ReportingPeriod.ThisYear,
        };

        return ReportingPeriodHelper.GetReportingPeriodBounds(resetMonth, resetDay, period);
    }

    /// <summary>
    /// Opens its own connection, separate from the one used for the event query.
    /// </summary>
    private static (int ResetMonth, int ResetDay) LoadReportingPeriodStartFromConfig()
    {
        using var connection = DatabaseManager.GetConnection();

        var resetMonth = ReadConfigInt(connection, ConfigKeyResetMonth, 1);
        var resetDay = ReadConfigInt(connection, ConfigKeyResetDay, 1);

        return (resetMonth, resetDay);
    }

    private static int ReadConfigInt(SqliteConnection connection, string key, int defaultValue)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        using var cmd = new SqliteCommand("""
        SELECT value FROM config WHERE key = @key
        """, connection);
        cmd.Parameters.AddWithValue("@key", key);
        var raw = cmd.ExecuteScalar();
        // A missing key returns null, and a DBNull or non-numeric value fails TryParse; both give
        // the default. For example, "3" yields 3, while "March" yields 1.
        return raw != null && int.TryParse(raw.ToString(), out var value) ? value : defaultValue;
    }

    private string? ResolveEventTypeFilter()
    {
        // "All" is matched case-insensitively and becomes null, which is what GetFiltered receives
        // for that filter.
        if (string.Equals(SelectedEventType, "All", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return ServiceEventDisplayHelper.GetEventTypeFromDisplay(SelectedEventType);
    }

    private string? ResolveVisitTypeFilter()
    {
        if (string.Equals(SelectedVisitType, "All", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return SelectedVisitType;
    }

    private string? ResolveStatusFilter()
    {
        if (string.Equals(SelectedStatus, "All", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return ServiceEventDisplayHelper.GetStatusFromDisplay(SelectedStatus);
    }

    /// <summary>
    /// Clicking the sorted column flips its direction. Clicking another column switches to it in
    /// ascending order; for example, Status while sorted by EventDate gives Status ascending.
    /// </summary>
    private void ExecuteSort(string columnName)
    {
        if (string.Equals(SortColumn, columnName, StringComparison.Ordinal))
        {
            SortDescending = !SortDescending;
        }
        else
        {
            SortColumn = columnName;
            SortDescending = false;
        }

        ApplySortToCollection();
    }

    private void ApplySortToCollection()
    {
        // The id is saved before the collection is cleared so that the selection can be restored
        // afterwards.
        var previousSelectionId = SelectedEventId;
        var sorted = SortRows(_loadedRows).ToList();
        Events.Clear();
        foreach (var row in sorted)
        {
            Events.Add(row);
        }

        this.RaisePropertyChanged(nameof(HasEvents));

        if (previousSelectionId is not { } id)
        {
            return;
        }

        var match = Events.FirstOrDefault(r => r.ServiceEventId == id);
        // If the row is gone, match is null and the selection is cleared.
        SelectEvent(match?.ServiceEventId);
    }

    private IEnumerable<ServiceEventRow> SortRows(IEnumerable<ServiceEventRow> rows)
    {
        var ordered = SortColumn switch
        {
            "MemberName" => rows.OrderBy(r => r.MemberName, StringComparer.OrdinalIgnoreCase),
            "EventType" => rows.OrderBy(r => r.EventType, StringComparer.OrdinalIgnoreCase),
            "VisitType" => rows.OrderBy(r => r.VisitType, StringComparer.OrdinalIgnoreCase),
            "Status" => rows.OrderBy(r => r.Status, StringComparer.OrdinalIgnoreCase),
            "Notes" => rows.OrderBy(r => r.Notes ?? string.Empty, StringComparer.OrdinalIgnoreCase),
            _ => rows.OrderBy(r => r.EventDate).ThenBy(r => r.EventTime).ThenBy(r => r.ServiceEventId),
        };

        // Descending order reverses the whole ascending sequence, so ties are reversed too; for
        // example, events with the same date and time appear with the highest id first.
        return SortDescending ? ordered.Reverse() : ordered;
    }

    private async Task ExecuteEditEventAsync()
    {
        if (SelectedEvent is null)
        {
            return;
        }

        // The awaits stay on the UI thread so that the editor command and the reload start there.
        // FirstAsync takes the command's single bool result.
        var state = await _editorService.LoadForEditAsync(SelectedEvent.ServiceEventId).ConfigureAwait(true);
        if (await _app.OpenServiceEventEditorCommand.Execute(state).FirstAsync())
        {
            // A true result from the editor triggers a reload, so the edited row and the summary
            // counts are refreshed.
            await LoadEventsAsync().ConfigureAwait(true);
        }
    }

    private async Task ExecuteCreateEventAsync()
    {
        // The reload runs only when the create flow returns true.
        if (await _app.OpenServiceEventEditorForCreateWithMemberSearchAsync().ConfigureAwait(true))
        {
            await LoadEventsAsync().ConfigureAwait(true);
        }
    }
}
