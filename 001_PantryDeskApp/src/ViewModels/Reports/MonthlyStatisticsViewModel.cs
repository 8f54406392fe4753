/*
 * Builds the monthly statistics screen for the chosen month and year: headline counts, seven pie
 * charts and two column charts, all read from SQLite through the repository and statistics
 * services. Every action reads SelectedMonth and SelectedYear, and each one opens its own
 * short-lived connection from the factory. When the view is activated, the empty-chart captions
 * are set first, then month and year changes are subscribed to, then the charts are loaded once.
 * Entering deck stats shows an overlay and waits for it to finish. Export and print build the same
 * PDF on a worker thread; print writes it to a temp file, opens it with the system viewer and
 * deletes it later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using PantryDeskApp.Services;
using PantryDeskCore.Branding;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;
using SkiaSharp;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Drawing;

namespace PantryDeskApp.ViewModels.Reports;

/// <summary>
/// Properties with private setters are bound by the view, and each change is announced through
/// RaiseAndSetIfChanged. They are refilled as a whole by ReloadCharts, or zeroed by ResetCharts
/// when loading fails.
/// </summary>
public sealed class MonthlyStatisticsViewModel : ViewModelBase
{
    /// <summary>
    /// Shows and hides the deck stats overlay for ExecuteEnterDeckStatsAsync.
    /// </summary>
    private readonly OverlayModalService _modalService;
    /// <summary>
    /// Called once per operation to get a fresh connection, which the caller disposes; it is also
    /// handed to DeckStatsViewModel so the overlay reads the same database.
    /// </summary>
    private readonly Func<SqliteConnection> _connectionFactory;

    /// <summary>
    /// Indexed by month minus one, so month 3 maps to "March"; it fills MonthOptions and the status
    /// message after a deck stats save.
    /// </summary>
    private static readonly string[] MonthNames =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    };

    private bool _isLoading;
    private int _uniqueHouseholdsServed;
    private int _totalPeople;
    private int _completedServices;
    private int _manualDeckTotal;
    /// <summary>
    /// Both selectors start at the current month and year, so the first load shows this month.
    /// </summary>
    private int _selectedMonth = DateTime.Now.Month;
    private int _selectedYear = DateTime.Now.Year;
    private string _activeView = "Demographics";
    private string _deckStatsStatusMessage = string.Empty;
    private bool _deckStatsStatusIsSuccess;
    private bool _isDeckStatsStatusVisible;
    /// <summary>
    /// An empty series array is how a chart is shown as having no data; the matching caption below
    /// is displayed in its place.
    /// </summary>
    private ISeries[] _cityDistributionSeries = Array.Empty<ISeries>();
    private ISeries[] _ageGroupDistributionSeries = Array.Empty<ISeries>();
    private ISeries[] _raceDistributionSeries = Array.Empty<ISeries>();
    private ISeries[] _veteranStatusSeries = Array.Empty<ISeries>();
    private ISeries[] _disabilityStatusSeries = Array.Empty<ISeries>();
    private ISeries[] _visitTypeSeries = Array.Empty<ISeries>();
    private ISeries[] _eventTypeSeries = Array.Empty<ISeries>();
    private ISeries[] _pantryDayVolumeSeries = Array.Empty<ISeries>();
    private ISeries[] _serviceVolumeByDaySeries = Array.Empty<ISeries>();
    private Axis[] _pantryDayVolumeXAxes = Array.Empty<Axis>();
    private Axis[] _pantryDayVolumeYAxes = Array.Empty<Axis>();
    private Axis[] _serviceVolumeByDayXAxes = Array.Empty<Axis>();
    private Axis[] _serviceVolumeByDayYAxes = Array.Empty<Axis>();
    /// <summary>
    /// These placeholder captions are replaced by DealEmptyChartMessages when the view is
    /// activated.
    /// </summary>
    private string _cityDistributionEmptyMessage = "No data to display yet.";
    private string _ageGroupDistributionEmptyMessage = "No data to display yet.";
    private string _raceDistributionEmptyMessage = "No data to display yet.";
    private string _veteranStatusEmptyMessage = "No data to display yet.";
    private string _disabilityStatusEmptyMessage = "No data to display yet.";
    private string _visitTypeEmptyMessage = "No data to display yet.";
    private string _eventTypeEmptyMessage = "No data to display yet.";
    private string _pantryDayVolumeEmptyMessage = "No data to display yet.";
    private string _serviceVolumeByDayEmptyMessage = "No data to display yet.";

    /// <summary>
    /// Initializes the ViewModel.
    /// </summary>
    /// <param name="modalService">Injected modal orchestration service.</param>
    public MonthlyStatisticsViewModel(OverlayModalService modalService, Func<SqliteConnection>? connectionFactory = null)
    {
        // A null modal service fails here rather than later when the deck stats overlay opens.
        _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));
        // With no factory given, connections come from DatabaseManager.GetConnection.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;

        MonthOptions = new ObservableCollection<string>(MonthNames);
        YearOptions = new ObservableCollection<int>();
        int currentYear = DateTime.Now.Year;
        // Adds six years, newest first: the current year Y gives Y, Y−1 … Y−5.
        for (int i = currentYear; i >= currentYear - 5; i--)
            YearOptions.Add(i);

        // The string parameter is the requested view name; ExecuteSwitchView ignores anything
        // else.
        SwitchViewCommand = ReactiveCommand.Create<string>(ExecuteSwitchView);
        EnterDeckStatsCommand = ReactiveCommand.CreateFromTask(ExecuteEnterDeckStatsAsync);
        ExportPdfCommand = ReactiveCommand.CreateFromTask(ExecuteExportPdfAsync);
        PrintCommand = ReactiveCommand.CreateFromTask(ExecutePrintAsync);

        // The view registers a handler that shows the save dialog and returns the chosen path, or
        // an empty value on cancel.
        SaveMonthlyPdfPicker = new Interaction<string, string>();

        // Everything added to disposables is disposed when the view deactivates, so the reload
        // subscription only runs while the view is active.
        this.WhenActivated(disposables =>
        {
            // Captions are set before any data loads, so a chart that comes back empty already
            // shows its specific message.
            DealEmptyChartMessages();

            // Throttle waits until month and year have been still for 50 ms, so changing both in
            // quick succession gives one reload with both new values instead of two. ObserveOn
            // moves the reload back to the UI thread, which the bound properties need.
            disposables.Add(
                this.WhenAnyValue(x => x.SelectedMonth, x => x.SelectedYear)
                    .Throttle(TimeSpan.FromMilliseconds(50))
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                    .Subscribe(_ => ReloadCharts()));

            // Loads the current month at once instead of waiting for the throttled subscription.
            ReloadCharts();
        });
    }

    /// <summary>
    /// Currently selected month (1–12).
    /// </summary>
    public int SelectedMonth
    {
        get => _selectedMonth;
        // RaiseAndSetIfChanged only notifies when the value differs, so picking the same month
        // again does not reload. No range check is made here; a month outside 1–12 makes the load
        // fail and ResetCharts run.
        set => this.RaiseAndSetIfChanged(ref _selectedMonth, value);
    }

    /// <summary>
    /// Currently selected year.
    /// </summary>
    public int SelectedYear
    {
        get => _selectedYear;
        set => this.RaiseAndSetIfChanged(ref _selectedYear, value);
    }

    /// <summary>
    /// Display names for months.
    /// </summary>
    public ObservableCollection<string> MonthOptions { get; }

    /// <summary>
    /// Years available for selection (current year and previous 5 years).
    /// </summary>
    public ObservableCollection<int> YearOptions { get; }

    /// <summary>
    /// Current active view: "Demographics" or "Services".
    /// </summary>
    public string ActiveView
    {
        get => _activeView;
        private set
        {
            // The two derived flags have no setters of their own, so they must be announced here
            // whenever ActiveView changes, or the view toggles would not update.
            this.RaiseAndSetIfChanged(ref _activeView, value);
            this.RaisePropertyChanged(nameof(IsDemographicsActive));
            this.RaisePropertyChanged(nameof(IsServicesActive));
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against the two names accepted by ExecuteSwitchView.
    /// </summary>
    public bool IsDemographicsActive => ActiveView == "Demographics";
    public bool IsServicesActive => ActiveView == "Services";

    /// <summary>
    /// True while charts are being reloaded (e.g. after month/year change).
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    /// <summary>
    /// Message shown after manual deck stats entry is saved. Empty when nothing to show.
    /// </summary>
    public string DeckStatsStatusMessage
    {
        get => _deckStatsStatusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _deckStatsStatusMessage, value);
            // Visibility follows the message: setting it to empty, as ReloadCharts does, hides the
            // banner.
            IsDeckStatsStatusVisible = !string.IsNullOrEmpty(value);
        }
    }

    /// <summary>
    /// True when the status message is a success (save).
    /// </summary>
    public bool DeckStatsStatusIsSuccess
    {
        get => _deckStatsStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _deckStatsStatusIsSuccess, value);
    }

    /// <summary>
    /// True when a deck stats status message should be shown.
    /// </summary>
    public bool IsDeckStatsStatusVisible
    {
        get => _isDeckStatsStatusVisible;
        private set => this.RaiseAndSetIfChanged(ref _isDeckStatsStatusVisible, value);
    }

    /// <summary>Unique households served in the selected month.</summary>
    public int UniqueHouseholdsServed
    {
        get => _uniqueHouseholdsServed;
        private set => this.RaiseAndSetIfChanged(ref _uniqueHouseholdsServed, value);
    }
    /// <summary>Number of people served in the selected month.</summary>
    public int TotalPeople
    {
        get => _totalPeople;
        private set => this.RaiseAndSetIfChanged(ref _totalPeople, value);
    }
    /// <summary>Number of completed services in the selected month.</summary>
    public int CompletedServices
    {
        get => _completedServices;
        // HasChartData is derived from this count, so it is re-announced on every set.
        private set { this.RaiseAndSetIfChanged(ref _completedServices, value); this.RaisePropertyChanged(nameof(HasChartData)); }
    }
    /// <summary>True when there is at least one completed service (charts have data).</summary>
    public bool HasChartData => CompletedServices > 0;
    /// <summary>Manual deck entry total for the selected month.</summary>
    public int ManualDeckTotal
    {
        get => _manualDeckTotal;
        private set => this.RaiseAndSetIfChanged(ref _manualDeckTotal, value);
    }
    /// <summary>City distribution as pie series (one slice per city, households served).</summary>
    public ISeries[] CityDistributionSeries { get => _cityDistributionSeries; private set => this.RaiseAndSetIfChanged(ref _cityDistributionSeries, value); }
    /// <summary>Age group distribution as pie series.</summary>
    public ISeries[] AgeGroupDistributionSeries { get => _ageGroupDistributionSeries; private set => this.RaiseAndSetIfChanged(ref _ageGroupDistributionSeries, value); }
    /// <summary>Race distribution as pie series.</summary>
    public ISeries[] RaceDistributionSeries { get => _raceDistributionSeries; private set => this.RaiseAndSetIfChanged(ref _raceDistributionSeries, value); }
    /// <summary>Veteran status distribution as pie series.</summary>
    public ISeries[] VeteranStatusSeries { get => _veteranStatusSeries; private set => this.RaiseAndSetIfChanged(ref _veteranStatusSeries, value); }
    /// <summary>Disability status distribution as pie series.</summary>
    public ISeries[] DisabilityStatusSeries { get => _disabilityStatusSeries; private set => this.RaiseAndSetIfChanged(ref _disabilityStatusSeries, value); }
    /// <summary>Visit type distribution as pie series.</summary>
    public ISeries[] VisitTypeSeries { get => _visitTypeSeries; private set => this.RaiseAndSetIfChanged(ref _visitTypeSeries, value); }
    /// <summary>Event type distribution as pie series.</summary>
    public ISeries[] EventTypeSeries { get => _eventTypeSeries; private set => this.RaiseAndSetIfChanged(ref _eventTypeSeries, value); }
    /// <summary>Household service volume by pantry day as a column series (Services view).</summary>
    public ISeries[] PantryDayVolumeSeries { get => _pantryDayVolumeSeries; private set => this.RaiseAndSetIfChanged(ref _pantryDayVolumeSeries, value); }
    /// <summary>Daily service volume by day of the month — all days of the month, zero-filled (Services view).</summary>
    public ISeries[] ServiceVolumeByDaySeries { get => _serviceVolumeByDaySeries; private set => this.RaiseAndSetIfChanged(ref _serviceVolumeByDaySeries, value); }
    /// <summary>X-axis for pantry day volume chart (category labels = pantry days).</summary>
    public Axis[] PantryDayVolumeXAxes { get => _pantryDayVolumeXAxes; private set => this.RaiseAndSetIfChanged(ref _pantryDayVolumeXAxes, value); }
    /// <summary>Y-axis for pantry day volume chart (value axis).</summary>
    public Axis[] PantryDayVolumeYAxes { get => _pantryDayVolumeYAxes; private set => this.RaiseAndSetIfChanged(ref _pantryDayVolumeYAxes, value); }
    /// <summary>X-axis for daily service volume chart (day-of-month labels).</summary>
    public Axis[] ServiceVolumeByDayXAxes { get => _serviceVolumeByDayXAxes; private set => this.RaiseAndSetIfChanged(ref _serviceVolumeByDayXAxes, value); }
    /// <summary>Y-axis for daily service volume chart (value axis).</summary>
    public Axis[] ServiceVolumeByDayYAxes { get => _serviceVolumeByDayYAxes; private set => this.RaiseAndSetIfChanged(ref _serviceVolumeByDayYAxes, value); }

    /// <summary>Empty state message for city distribution chart.</summary>
    public string CityDistributionEmptyMessage { get => _cityDistributionEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _cityDistributionEmptyMessage, value); }
    /// <summary>Empty state message for age group distribution chart.</summary>
    public string AgeGroupDistributionEmptyMessage { get => _ageGroupDistributionEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _ageGroupDistributionEmptyMessage, value); }
    /// <summary>Empty state message for race distribution chart.</summary>
    public string RaceDistributionEmptyMessage { get => _raceDistributionEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _raceDistributionEmptyMessage, value); }
    /// <summary>Empty state message for veteran status chart.</summary>
    public string VeteranStatusEmptyMessage { get => _veteranStatusEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _veteranStatusEmptyMessage, value); }
    /// <summary>Empty state message for disability status chart.</summary>
    public string DisabilityStatusEmptyMessage { get => _disabilityStatusEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _disabilityStatusEmptyMessage, value); }
    /// <summary>Empty state message for visit type chart.</summary>
    public string VisitTypeEmptyMessage { get => _visitTypeEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _visitTypeEmptyMessage, value); }
    /// <summary>Empty state message for event type chart.</summary>
    public string EventTypeEmptyMessage { get => _eventTypeEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _eventTypeEmptyMessage, value); }
    /// <summary>Empty state message for pantry day volume chart.</summary>
    public string PantryDayVolumeEmptyMessage { get => _pantryDayVolumeEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _pantryDayVolumeEmptyMessage, value); }
    /// <summary>Empty state message for service volume by day chart.</summary>
    public string ServiceVolumeByDayEmptyMessage { get => _serviceVolumeByDayEmptyMessage; private set => this.RaiseAndSetIfChanged(ref _serviceVolumeByDayEmptyMessage, value); }

    /// <summary>
    /// Command to switch the active view between Demographics and Services.
    /// </summary>
    public ReactiveCommand<string, Unit> SwitchViewCommand { get; }

    /// <summary>
    /// Command to open manual deck stats entry overlay.
    /// </summary>
    public ReactiveCommand<Unit, Unit> EnterDeckStatsCommand { get; }

    /// <summary>
    /// Command to export monthly statistics report as PDF.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ExportPdfCommand { get; }

    /// <summary>
    /// Command to print monthly statistics report (opens in default system viewer).
    /// </summary>
    public ReactiveCommand<Unit, Unit> PrintCommand { get; }

    /// <summary>
    /// File-save dialog for the monthly PDF. View handles <c>string</c> (suggested filename) → optional full path.
    /// </summary>
    public Interaction<string, string> SaveMonthlyPdfPicker { get; }

    private void ExecuteSwitchView(string view)
    {
        // Any other name leaves the current view unchanged.
        if (view is "Demographics" or "Services")
            ActiveView = view;
    }

    /// <summary>
    /// Applies a distinct caption for each of the nine statistics charts when there are no slices or bars.
    /// </summary>
    private void DealEmptyChartMessages()
    {
        // The properties have private setters, so each one is passed in as a lambda that
        // ReportChartEmptyMessageMixin calls with its caption; the order of the nine arguments
        // decides which chart gets which caption.
        ReportChartEmptyMessageMixin.DealFullStatisticsCharts(
            message => CityDistributionEmptyMessage = message,
            message => AgeGroupDistributionEmptyMessage = message,
            message => RaceDistributionEmptyMessage = message,
            message => VeteranStatusEmptyMessage = message,
            message => DisabilityStatusEmptyMessage = message,
            message => VisitTypeEmptyMessage = message,
            message => EventTypeEmptyMessage = message,
            message => PantryDayVolumeEmptyMessage = message,
            message => ServiceVolumeByDayEmptyMessage = message);
    }

    private void ReloadCharts()
    {
        // Runs synchronously on the calling thread, so IsLoading is raised and lowered within this
        // one call.
        IsLoading = true;
        // Clears any earlier "Deck stats saved" banner, so it disappears once the month or year
        // changes.
        DeckStatsStatusMessage = string.Empty;
        try
        {
            // Copies of the selection so every query below uses the same month.
            int year = SelectedYear;
            int month = SelectedMonth;

            // One connection serves all thirteen queries and is disposed when the try block ends,
            // including on failure.
            using var connection = _connectionFactory();

            // Headline counts; setting CompletedServices also updates HasChartData.
            UniqueHouseholdsServed = ServiceEventRepository.GetUniqueHouseholdsServedForMonth(connection, year, month);
            TotalPeople = HouseholdMemberRepository.GetTotalPeopleServedForMonth(connection, year, month);
            CompletedServices = ServiceEventRepository.GetCompletedServicesForMonth(connection, year, month);
            ManualDeckTotal = StatisticsService.GetDeckTotalForMonth(connection, year, month);

            var cityDistribution = HouseholdRepository.GetCityDistributionForMonth(connection, year, month);
            var ageGroupDistribution = HouseholdMemberRepository.GetAgeGroupDistributionForMonth(connection, year, month);
            var raceDistribution = HouseholdMemberRepository.GetRaceDistributionForMonth(connection, year, month);
            var veteranStatus = HouseholdMemberRepository.GetVeteranStatusDistributionForMonth(connection, year, month);
            var disabilityStatus = HouseholdMemberRepository.GetDisabilityStatusDistributionForMonth(connection, year, month);
            var visitTypeDistribution = ServiceEventRepository.GetVisitTypeDistributionForMonth(connection, year, month);
            var eventTypeDistribution = ServiceEventRepository.GetEventTypeDistributionForMonth(connection, year, month);
            var pantryVolume = ServiceEventRepository.GetPantryDayVolumesForMonth(connection, year, month);
            var serviceByDay = ServiceEventRepository.GetServiceVolumeByDay(connection, year, month);

            // City names are converted to title case for display before being used as slice
            // labels.
            CityDistributionSeries = BuildPieSeries(cityDistribution.Select(c => (AddressHelper.ToDisplayTitleCase(c.City), (double)c.HouseholdsServed)));
            AgeGroupDistributionSeries = BuildPieSeries(ageGroupDistribution.Select(a => (a.AgeGroup, (double)a.HouseholdsServed)));
            RaceDistributionSeries = BuildPieSeries(raceDistribution.Select(r => (r.Race, (double)r.HouseholdsServed)));
            VeteranStatusSeries = BuildPieSeries(veteranStatus.Select(v => (v.VeteranStatus, (double)v.HouseholdsServed)));
            DisabilityStatusSeries = BuildPieSeries(disabilityStatus.Select(d => (d.DisabilityStatus, (double)d.HouseholdsServed)));
            // The visit type and event type rows carry a Households field rather than
            // HouseholdsServed.
            VisitTypeSeries = BuildPieSeries(visitTypeDistribution.Select(v => (v.VisitType, (double)v.Households)));
            EventTypeSeries = BuildPieSeries(eventTypeDistribution.Select(e => (e.EventType, (double)e.Households)));

            // The column charts also set their own axes, so they are built by helpers rather than
            // by BuildPieSeries.
            BuildPantryDayVolumeChart(pantryVolume);
            BuildServiceVolumeByDayChart(year, month, serviceByDay);
        }
        catch
        {
            ResetCharts();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Clears counts, series and axes; the empty-state captions stay as they are, so each emptied
    /// chart shows its caption.
    /// </summary>
    private void ResetCharts()
    {
        UniqueHouseholdsServed = 0;
        TotalPeople = 0;
        CompletedServices = 0;
        ManualDeckTotal = 0;
        CityDistributionSeries = Array.Empty<ISeries>();
        AgeGroupDistributionSeries = Array.Empty<ISeries>();
        RaceDistributionSeries = Array.Empty<ISeries>();
        VeteranStatusSeries = Array.Empty<ISeries>();
        DisabilityStatusSeries = Array.Empty<ISeries>();
        VisitTypeSeries = Array.Empty<ISeries>();
        EventTypeSeries = Array.Empty<ISeries>();
        PantryDayVolumeSeries = Array.Empty<ISeries>();
        ServiceVolumeByDaySeries = Array.Empty<ISeries>();
        PantryDayVolumeXAxes = Array.Empty<Axis>();
        PantryDayVolumeYAxes = Array.Empty<Axis>();
        ServiceVolumeByDayXAxes = Array.Empty<Axis>();
        ServiceVolumeByDayYAxes = Array.Empty<Axis>();
    }

    /// <summary>
    /// Turns (label, value) pairs into one single-value PieSeries per slice, which gives each slice
    /// its own legend entry, colour and tooltip.
    /// </summary>
    private static ISeries[] BuildPieSeries(IEnumerable<(string Label, double Value)> slices)
    {
        // Zero and negative values are dropped. For example, inputs 3, 1 and 0 give two slices
        // with a total of 4; an input with no positive values returns an empty array, so the empty
        // caption shows.
        var list = slices.Where(s => s.Value > 0).ToList();
        if (list.Count == 0)
            return Array.Empty<ISeries>();

        double total = list.Sum(s => s.Value);
        var series = new ISeries[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            var (label, value) = list[i];
            // Colours follow the slice order and wrap around when there are more slices than
            // palette entries.
            var color = ChartColors.Colors[i % ChartColors.Colors.Length];
            // The total is always positive once the list is non-empty, so the guard only matters
            // if the filter changes; with 3 of 4 the tooltip reads "3 (75%)".
            double percent = total > 0 ? 100.0 * value / total : 0;

            // The light stroke outlines each slice; a null DataLabelsPaint means no labels are
            // drawn on the slices, so values appear only in the tooltip.
            series[i] = new PieSeries<double>
            {
                Values = new[] { value },
                Name = label,
                Fill = new SolidColorPaint(color),
                Stroke = new SolidColorPaint(new SKColor(251, 245, 233)) { StrokeThickness = 1 },
                DataLabelsPaint = null,
                ToolTipLabelFormatter = _ => $"{value:N0} ({percent:0}%)"
            };
        }

        return series;
    }

    /// <summary>
    /// Only days that have rows appear as columns; days with no service get no bar here, unlike the
    /// day-of-month chart.
    /// </summary>
    private void BuildPantryDayVolumeChart(IReadOnlyList<(DateOnly PantryDate, int Households)> pantryVolume)
    {
        // Sorted by date so the bars run in calendar order whatever order the query returns.
        var sorted = pantryVolume.OrderBy(v => v.PantryDate).ToList();
        if (sorted.Count == 0)
        {
            PantryDayVolumeSeries = Array.Empty<ISeries>();
            PantryDayVolumeXAxes = Array.Empty<Axis>();
            PantryDayVolumeYAxes = Array.Empty<Axis>();
            return;
        }

        double[] values = sorted.Select(v => (double)v.Households).ToArray();
        // Labels such as "Mar 4" are formatted with the current culture and line up with values by
        // index.
        string[] labels = sorted.Select(v => v.PantryDate.ToString("MMM d")).ToArray();

        PantryDayVolumeSeries = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Values = values,
                Name = "Completed Services",
                Fill = new SolidColorPaint(ChartColors.Colors[2]),
                Stroke = null
            }
        };

        PantryDayVolumeXAxes = new Axis[]
        {
            new Axis
            {
                // Labels are tilted 35 degrees once there are more than 12 bars, so they do not
                // overlap.
                Labels = labels,
                LabelsRotation = labels.Length > 12 ? 35 : 0,
                LabelsPaint = new SolidColorPaint(new SKColor(BrandColors.SoilRed, BrandColors.SoilGreen, BrandColors.SoilBlue)),
                TextSize = 11
            }
        };

        PantryDayVolumeYAxes = new Axis[]
        {
            new Axis
            {
                // The value axis starts at zero, so small counts are not drawn relative to the
                // lowest bar.
                MinLimit = 0,
                LabelsPaint = new SolidColorPaint(new SKColor(BrandColors.SoilRed, BrandColors.SoilGreen, BrandColors.SoilBlue)),
                SeparatorsPaint = new SolidColorPaint(new SKColor(224, 216, 196)) { StrokeThickness = 1 },
                TextSize = 12
            }
        };
    }

    /// <summary>
    /// Produces one bar for every day of the month, with zero where there is no row; for example, a
    /// 30-day month with 4 households on day 5 gives 30 values, with 4 at index 4.
    /// </summary>
    private void BuildServiceVolumeByDayChart(int year, int month, IReadOnlyList<(int Day, int Households)> serviceByDay)
    {
        int daysInMonth = DateTime.DaysInMonth(year, month);
        // ToDictionary throws on a repeated day, which ReloadCharts catches and turns into a full
        // reset.
        var dayMap = serviceByDay.ToDictionary(s => s.Day, s => (double)s.Households);
        var values = new double[daysInMonth];
        // Only days 1 through daysInMonth are read, so rows for other day numbers are ignored.
        for (int d = 1; d <= daysInMonth; d++)
            values[d - 1] = dayMap.TryGetValue(d, out double v) ? v : 0;

        var labels = Enumerable.Range(1, daysInMonth)
            .Select(d => new DateOnly(year, month, d).ToString("MMM d"))
            .ToArray();

        ServiceVolumeByDaySeries = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Values = values,
                Name = "Completed Services",
                Fill = new SolidColorPaint(ChartColors.Colors[1]),
                Stroke = null
            }
        };

        ServiceVolumeByDayXAxes = new Axis[]
        {
            new Axis
            {
                // Every month has at least 28 days, so this condition always holds and the labels
                // are always tilted 35 degrees.
                Labels = labels,
                LabelsRotation = daysInMonth > 20 ? 35 : 0,
                LabelsPaint = new SolidColorPaint(new SKColor(BrandColors.SoilRed, BrandColors.SoilGreen, BrandColors.SoilBlue)),
                TextSize = 11
            }
        };

        ServiceVolumeByDayYAxes = new Axis[]
        {
            new Axis
            {
                MinLimit = 0,
                LabelsPaint = new SolidColorPaint(new SKColor(BrandColors.SoilRed, BrandColors.SoilGreen, BrandColors.SoilBlue)),
                SeparatorsPaint = new SolidColorPaint(new SKColor(224, 216, 196)) { StrokeThickness = 1 },
                TextSize = 12
            }
        };
    }

    /// <summary>
    /// Opens the deck stats overlay for the selected month and waits for it to finish, whether it
    /// is saved or cancelled.
    /// </summary>
    private async Task ExecuteEnterDeckStatsAsync()
    {
        // The overlay gets the month as it is now, plus the same connection factory.
        var vm = new DeckStatsViewModel(SelectedYear, SelectedMonth, _connectionFactory);
        _modalService.ShowDeckStats(vm);
        try
        {
            // Completion gives true on save; on cancel nothing here changes.
            bool saved = await vm.Completion;
            if (saved)
            {
                // Re-reads the total with a new connection rather than doing a full reload, so the
                // charts stay as they are.
                using var connection = _connectionFactory();
                ManualDeckTotal = StatisticsService.GetDeckTotalForMonth(connection, SelectedYear, SelectedMonth);
                // SelectedMonth is 1–12, so subtracting one indexes MonthNames.
                string monthName = MonthNames[SelectedMonth - 1];
                DeckStatsStatusMessage = $"Deck stats saved for {monthName} {SelectedYear}.";
                DeckStatsStatusIsSuccess = true;
            }
        }
        finally
        {
            // Hides the overlay even if awaiting Completion throws, so the overlay is not left on
            // screen.
            _modalService.HideDeckStats();
        }
    }

    /// <summary>
    /// Opens a save-file dialog, then generates the monthly activity report PDF at the chosen path.
    /// </summary>
    private async Task ExecuteExportPdfAsync()
    {
        // Snapshot taken before the dialog, so the file is built for the month that was selected
        // when the user clicked.
        int year = SelectedYear;
        int month = SelectedMonth;
        // Month 3 formats as "03", so the suggested names sort by month.
        string defaultName = $"MonthlyReport-{year}-{month:D2}.pdf";
        // FirstAsync takes the single result the view's handler returns.
        var chosenPath = await SaveMonthlyPdfPicker.Handle(defaultName).FirstAsync();
        // A null, empty or whitespace path means the dialog was cancelled, and nothing is written.
        if (string.IsNullOrWhiteSpace(chosenPath))
            return; // User cancelled the save dialog

        // PDF generation runs on a worker thread so the UI stays responsive.
        await Task.Run(() => GenerateMonthlyActivityReportPdf(year, month, chosenPath)).ConfigureAwait(false);
    }

    private async Task ExecutePrintAsync()
    {
        int year = SelectedYear;
        int month = SelectedMonth;
        // A GUID in the name keeps repeated prints of the same month from writing over each
        // other's temp files.
        string tempPath = Path.Combine(Path.GetTempPath(), $"MonthlyReport-{year}-{month:D2}_{Guid.NewGuid():N}.pdf");
        try
        {
            await Task.Run(() => GenerateMonthlyActivityReportPdf(year, month, tempPath)).ConfigureAwait(false);
            // ConfigureAwait(false) may resume on a worker thread, so opening the viewer is
            // marshalled back to the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() => OpenInDefaultViewer(tempPath));
        }
        finally
        {
            // Cleanup is scheduled whether generation succeeded or threw.
            ScheduleTempPdfCleanup(tempPath);
        }
    }

    /// <summary>
    /// Deletes the temp PDF later without blocking; the task is not awaited and its result is
    /// discarded.
    /// </summary>
    private static void ScheduleTempPdfCleanup(string tempPath)
    {
        _ = Task.Run(async () =>
        {
            // The ten-second wait gives the viewer time to open the file before it is removed.
            await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            try
            {
                // A file still held by the viewer or already gone is skipped silently through the
                // catch.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // Temp file deletion failed; OS will clean TEMP eventually
            }
        });
    }

    /// <summary>
    /// Generates the monthly activity report PDF at the given path using shared ReportService (with city, race, veteran, disability breakdowns).
    /// </summary>
    private void GenerateMonthlyActivityReportPdf(int year, int month, string filePath)
    {
        // The month runs from day 1 to the day before the next month starts; for example, a 30-day
        // month ends on day 30.
        var monthStart = new DateTime(year, month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        string? cityDemoLine;
        string? raceDemoLine;
        string? veteranDemoLine;
        string? disabilityDemoLine;
        MonthlyActivityReportHeader header;
        // The demographic lines and header use a connection that is disposed before the report's
        // own connection is opened, so the two are never open at the same time.
        using (var connection = _connectionFactory())
        {
            (cityDemoLine, raceDemoLine, veteranDemoLine, disabilityDemoLine) = BuildDemographicLines(connection, monthStart, monthEnd);
            header = LoadHeader(connection);
        }

        using var reportConnection = _connectionFactory();
        // The four lines may be null, which happens when a breakdown has no rows.
        ReportService.GenerateMonthlyActivityReportPdf(reportConnection, year, month, header, filePath, cityDemoLine, raceDemoLine, veteranDemoLine, disabilityDemoLine);
    }

    /// <summary>
    /// Reads the report header from configuration keys and uses fixed defaults for any key with no
    /// value.
    /// </summary>
    private static MonthlyActivityReportHeader LoadHeader(SqliteConnection connection)
    {
        try
        {
            return new MonthlyActivityReportHeader
            {
                FoodBankName = ConfigRepository.GetValue(connection, "food_bank_name") ?? "Sample Community Pantry",
                County = ConfigRepository.GetValue(connection, "county") ?? "Sample",
                PreparedBy = ConfigRepository.GetValue(connection, "manager") ?? string.Empty,
                Phone = ConfigRepository.GetValue(connection, "phone") ?? string.Empty
            };
        }
        catch
        {
            // If reading configuration throws, the same defaults are used for every field, so the
            // PDF can still be produced.
            return new MonthlyActivityReportHeader
            {
                FoodBankName = "Sample Community Pantry",
                County = "Sample",
                PreparedBy = string.Empty,
                Phone = string.Empty
            };
        }
    }

    /// <summary>
    /// City, race, veteran, and disability breakdown lines for the monthly report.
    /// </summary>
    private static (string? CityDemoLine, string? RaceDemoLine, string? VeteranDemoLine, string? DisabilityDemoLine) BuildDemographicLines(
        SqliteConnection connection, DateTime monthStart, DateTime monthEnd)
    {
        // Cities are ordered by households served, largest first; with A = 6 and B = 2 the line
        // reads "A: 6 (75%) · B: 2 (25%)".
        var cityBreakdown = StatisticsService.GetStatsByCity(connection, monthStart, monthEnd).OrderByDescending(c => c.HouseholdsServed).ToList();
        int cityTotal = cityBreakdown.Sum(c => c.HouseholdsServed);
        string? cityDemoLine = cityBreakdown.Count > 0
            ? string.Join(" · ", cityBreakdown.Select(c => FormatPart(AddressHelper.ToDisplayTitleCase(c.City), c.HouseholdsServed, cityTotal)))
            : null;

        var raceBreakdown = StatisticsService.GetDemographicsByRace(connection, monthStart, monthEnd).OrderByDescending(x => x.Count).ToList();
        int raceTotal = raceBreakdown.Sum(x => x.Count);
        string? raceDemoLine = raceBreakdown.Count > 0
            ? string.Join(" · ", raceBreakdown.Select(x => FormatPart(x.Label, x.Count, raceTotal)))
            : null;

        // Unlike the other three breakdowns, this one is not re-sorted, so it keeps the order
        // StatisticsService returns.
        var veteranBreakdown = StatisticsService.GetVeteranStatusWithDisabledVeteranBreakdown(connection, monthStart, monthEnd);
        int veteranTotal = veteranBreakdown.Sum(x => x.Count);
        string? veteranDemoLine = veteranBreakdown.Count > 0
            ? string.Join(" · ", veteranBreakdown.Select(x => FormatPart(x.Label, x.Count, veteranTotal)))
            : null;

        var disabilityBreakdown = StatisticsService.GetDemographicsByDisabledStatus(connection, monthStart, monthEnd).OrderByDescending(x => x.Count).ToList();
        int disabilityTotal = disabilityBreakdown.Sum(x => x.Count);
        string? disabilityDemoLine = disabilityBreakdown.Count > 0
            ? string.Join(" · ", disabilityBreakdown.Select(x => FormatPart(x.Label, x.Count, disabilityTotal)))
            : null;

        return (cityDemoLine, raceDemoLine, veteranDemoLine, disabilityDemoLine);
    }

    /// <summary>
    /// Formats one "label: count (percent%)" part; a zero total gives 0%.
    /// </summary>
    private static string FormatPart(string label, int count, int total)
    {
        // Math.Round rounds halves to even, so 1 of 8 (12.5) shows as 12% and the parts may not
        // add up to 100.
        int pct = total > 0 ? (int)Math.Round(100.0 * count / total) : 0;
        return $"{label}: {count} ({pct}%)";
    }

    /// <summary>
    /// UseShellExecute asks the operating system to open the file with its associated application;
    /// if that fails, nothing is reported.
    /// </summary>
    private static void OpenInDefaultViewer(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch
        {
            // Viewer may not be available; user can open manually
        }
    }
}
