/*
 * Backs a yearly statistics report screen. It lists selectable years from the earliest
 * service-event year down to the current year. When the selected year changes, it reads the
 * reporting-period start from the config table, computes that year's period, and fills summary
 * counts, pie charts and two column charts from StatisticsService queries. Each chart property is
 * replaced with a new array, so every assignment raises a change notification, and any failure
 * during a reload zeroes the counts and empties every chart. Export and print recompute the same
 * period and then build the PDF through ReportService on a background thread using a separate
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using PantryDeskApp.Helpers;
using PantryDeskCore.Backup;
using PantryDeskCore.Branding;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;
using SkiaSharp;
using Axis = LiveChartsCore.SkiaSharpView.Axis;

namespace PantryDeskApp.ViewModels.Reports;

public sealed class YearlyStatisticsViewModel : ViewModelBase
{
  /// <summary>
  /// Set true for the length of a synchronous reload. Because the reload runs on the UI thread,
  /// bindings may see only the final false value.
  /// </summary>
  private Boolean _isLoading;
  private Int32 _uniqueHouseholdsServed;
  private Int32 _totalPeople;
  private Int32 _completedServices;
  private Int32 _manualDeckTotal;
  /// <summary>
  /// Starts at the current year. LoadAvailableYears can replace it when that year is not in
  /// AvailableYears.
  /// </summary>
  private Int32 _selectedYear = DateTime.Now.Year;
  /// <summary>
  /// Cached reporting-period start month. LoadReportingPeriodConfig overwrites it before every
  /// period calculation, and the initial 1 matches the fallback used when the config key is missing
  /// or not an integer.
  /// </summary>
  private Int32 _reportingPeriodStartMonth = 1;
  private Int32 _reportingPeriodStartDay = 1;
  private String _reportingPeriodDisplay = String.Empty;
  /// <summary>
  /// Only "Demographics" and "Services" are ever stored here, because ExecuteSwitchView rejects any
  /// other string.
  /// </summary>
  private String _activeView = "Demographics";
  private const String ConfigKeyReportingPeriodStartMonth = "reporting_period_start_month";
  private const String ConfigKeyReportingPeriodStartDay = "reporting_period_start_day";
    /// <summary>
    /// The chart arrays start empty rather than null, so bound charts have something to render
    /// before the first reload.
    /// </summary>
    private ISeries[] _cityDistributionSeries = Array.Empty<ISeries>();
    private ISeries[] _ageGroupDistributionSeries = Array.Empty<ISeries>();
    private ISeries[] _raceDistributionSeries = Array.Empty<ISeries>();
    private ISeries[] _veteranStatusSeries = Array.Empty<ISeries>();
    private ISeries[] _disabilityStatusSeries = Array.Empty<ISeries>();
    private ISeries[] _visitTypeSeries = Array.Empty<ISeries>();
    private ISeries[] _eventTypeSeries = Array.Empty<ISeries>();
    private ISeries[] _monthlyVisitsSeries = Array.Empty<ISeries>();
    private ISeries[] _pantryDayVolumeSeries = Array.Empty<ISeries>();
    private Axis[] _monthlyVisitsXAxes = Array.Empty<Axis>();
    private Axis[] _monthlyVisitsYAxes = Array.Empty<Axis>();
    private Axis[] _pantryDayVolumeXAxes = Array.Empty<Axis>();
    private Axis[] _pantryDayVolumeYAxes = Array.Empty<Axis>();
    private String _cityDistributionEmptyMessage = "No data to display yet.";
    private String _ageGroupDistributionEmptyMessage = "No data to display yet.";
    private String _raceDistributionEmptyMessage = "No data to display yet.";
    private String _veteranStatusEmptyMessage = "No data to display yet.";
    private String _disabilityStatusEmptyMessage = "No data to display yet.";
    private String _visitTypeEmptyMessage = "No data to display yet.";
    private String _eventTypeEmptyMessage = "No data to display yet.";
    private String _pantryDayVolumeEmptyMessage = "No data to display yet.";
    private String _monthlyVisitsEmptyMessage = "No data to display yet.";
    /// <summary>
    /// Each consumer creates and disposes its own connection from this factory. Background PDF
    /// generation therefore never shares a connection with the UI-thread reload.
    /// </summary>
    private readonly Func<SqliteConnection> _connectionFactory;

    public YearlyStatisticsViewModel(Func<SqliteConnection>? connectionFactory = null)
    {
        // With no factory supplied, connections come from DatabaseManager.GetConnection. Tests can
        // pass their own factory instead.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;
        AvailableYears = new ObservableCollection<Int32>();
        SwitchViewCommand = ReactiveCommand.Create<string>(ExecuteSwitchView);
        ExportPdfCommand = ReactiveCommand.CreateFromTask(ExecuteExportPdfAsync);
        PrintCommand = ReactiveCommand.CreateFromTask(ExecutePrintAsync);
        SaveYearlyPdfPicker = new Interaction<string, string>();

        // The year list is filled in the constructor so SelectedYear is valid before any view is
        // attached. It is filled again on each activation to pick up years added since.
        LoadAvailableYears();

        // Everything registered in this block is disposed on deactivation. The throttled year
        // subscription is therefore live only while the view is shown.
        this.WhenActivated(disposables =>
        {
            DealEmptyChartMessages();
            LoadAvailableYears();
            // Throttle waits until SelectedYear has been quiet for 50 ms, so rapid changes cause a
            // single reload. Throttle emits on a timer scheduler, which is why ObserveOn moves the
            // reload back to the main thread before it touches bound properties.
            disposables.Add(this.WhenAnyValue(x => x.SelectedYear)
              .Throttle(TimeSpan.FromMilliseconds(50))
              .ObserveOn(RxSchedulers.MainThreadScheduler)
              .Subscribe(_ => ReloadCharts()));
            // A direct initial load, so the charts fill on activation without waiting for a year
            // change.
            ReloadCharts();
        });
    }

    public Int32 SelectedYear
    {

        get => _selectedYear;
        // RaiseAndSetIfChanged only notifies when the value actually differs. Re-selecting the
        // same year therefore does not trigger a reload.
        set => this.RaiseAndSetIfChanged(ref _selectedYear, value);
    }

    public ObservableCollection<Int32> AvailableYears { get; }

    public String ReportingPeriodDisplay
    {
        get => _reportingPeriodDisplay;
        private set => this.RaiseAndSetIfChanged(ref _reportingPeriodDisplay, value);
    }

    public String ActiveView
    {
        get => _activeView;
        private set
        {
            // IsDemographicsActive and IsServicesActive are computed from ActiveView and have no
            // setters. They must be notified explicitly here, or views bound to them would not
            // switch.
            this.RaiseAndSetIfChanged(ref _activeView, value);
            this.RaisePropertyChanged(nameof(IsDemographicsActive));
            this.RaisePropertyChanged(nameof(IsServicesActive));
        }
    }

    public Boolean IsDemographicsActive => ActiveView == "Demographics";
    public Boolean IsServicesActive => ActiveView == "Services";

    public Boolean IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public Int32 UniqueHouseholdsServed
    {
        get => _uniqueHouseholdsServed;
        private set => this.RaiseAndSetIfChanged(ref _uniqueHouseholdsServed, value);
    }

    public Int32 TotalPeople
    {
        get => _totalPeople;
        private set => this.RaiseAndSetIfChanged(ref _totalPeople, value);
    }

    public Int32 CompletedServices
    {
        get => _completedServices;
        private set
        {
            this.RaiseAndSetIfChanged(ref _completedServices, value);
            // HasChartData is derived from CompletedServices. It is re-announced whenever
            // CompletedServices is set, including the reset to zero after a failed reload.
            this.RaisePropertyChanged(nameof(HasChartData));
        }
    }

    public Boolean HasChartData => CompletedServices > 0;

    public Int32 ManualDeckTotal
    {
        get => _manualDeckTotal;
        private set => this.RaiseAndSetIfChanged(ref _manualDeckTotal, value);
    }

    public ISeries[] CityDistributionSeries
    {
        get => _cityDistributionSeries;
        private set => this.RaiseAndSetIfChanged(ref _cityDistributionSeries, value);
    }

    public ISeries[] AgeGroupDistributionSeries
    {
        get => _ageGroupDistributionSeries;
        private set => this.RaiseAndSetIfChanged(ref _ageGroupDistributionSeries, value);
    }

    public ISeries[] RaceDistributionSeries
    {
        get => _raceDistributionSeries;
        private set => this.RaiseAndSetIfChanged(ref _raceDistributionSeries, value);
    }

    public ISeries[] VeteranStatusSeries
    {
        get => _veteranStatusSeries;
        private set => this.RaiseAndSetIfChanged(ref _veteranStatusSeries, value);
    }

    public ISeries[] DisabilityStatusSeries
    {
        get => _disabilityStatusSeries;
        private set => this.RaiseAndSetIfChanged(ref _disabilityStatusSeries, value);
    }

    public ISeries[] VisitTypeSeries
    {
        get => _visitTypeSeries;
        private set => this.RaiseAndSetIfChanged(ref _visitTypeSeries, value);
    }

    public ISeries[] EventTypeSeries
    {
        get => _eventTypeSeries;
        private set => this.RaiseAndSetIfChanged(ref _eventTypeSeries, value);
    }

    public ISeries[] MonthlyVisitsSeries
    {
        get => _monthlyVisitsSeries;
        private set => this.RaiseAndSetIfChanged(ref _monthlyVisitsSeries, value);
    }

    public ISeries[] PantryDayVolumeSeries
    {
        get => _pantryDayVolumeSeries;
        private set => this.RaiseAndSetIfChanged(ref _pantryDayVolumeSeries, value);
    }

    public Axis[] MonthlyVisitsXAxes
    {
        get => _monthlyVisitsXAxes;
        private set => this.RaiseAndSetIfChanged(ref _monthlyVisitsXAxes, value);
    }

    public Axis[] MonthlyVisitsYAxes
    {
        get => _monthlyVisitsYAxes;
        private set => this.RaiseAndSetIfChanged(ref _monthlyVisitsYAxes, value);
    }

    public Axis[] PantryDayVolumeXAxes
    {
        get => _pantryDayVolumeXAxes;
        private set => this.RaiseAndSetIfChanged(ref _pantryDayVolumeXAxes, value);
    }

    public Axis[] PantryDayVolumeYAxes
    {
        get => _pantryDayVolumeYAxes;
        private set => this.RaiseAndSetIfChanged(ref _pantryDayVolumeYAxes, value);
    }

    public String CityDistributionEmptyMessage
    {
        get => _cityDistributionEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _cityDistributionEmptyMessage, value);
    }

    public String AgeGroupDistributionEmptyMessage
    {
        get => _ageGroupDistributionEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _ageGroupDistributionEmptyMessage, value);
    }

    public String RaceDistributionEmptyMessage
    {
        get => _raceDistributionEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _raceDistributionEmptyMessage, value);
    }

    public String VeteranStatusEmptyMessage
    {
        get => _veteranStatusEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _veteranStatusEmptyMessage, value);
    }

    public String DisabilityStatusEmptyMessage
    {
        get => _disabilityStatusEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _disabilityStatusEmptyMessage, value);
    }

    public String VisitTypeEmptyMessage
    {
        get => _visitTypeEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _visitTypeEmptyMessage, value);
    }

    public String EventTypeEmptyMessage
    {
        get => _eventTypeEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _eventTypeEmptyMessage, value);
    }

    public String PantryDayVolumeEmptyMessage
    {
        get => _pantryDayVolumeEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _pantryDayVolumeEmptyMessage, value);
    }

    public String MonthlyVisitsEmptyMessage
    {
        get => _monthlyVisitsEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _monthlyVisitsEmptyMessage, value);
    }

    public ReactiveCommand<String, Unit> SwitchViewCommand { get; }

    public ReactiveCommand<Unit, Unit> ExportPdfCommand { get; }
    public ReactiveCommand<Unit, Unit> PrintCommand { get; }
    public Interaction<String, String> SaveYearlyPdfPicker { get; }

    private void ExecuteSwitchView(String view)
    {
        // Any other view name is ignored, leaving the current view unchanged.
        if (view is not ("Demographics" or "Services"))
        {
            return;
        }

        ActiveView = view;
    }

  private void DealEmptyChartMessages()
  {
// Passes one setter per chart to the shared helper, covering all nine charts in the same order as
// the properties are declared. The helper decides the text, and this class only stores it.
ReportChartEmptyMessageMixin.DealFullStatisticsCharts(
    message => CityDistributionEmptyMessage = message,
    message => AgeGroupDistributionEmptyMessage = message,
    message => RaceDistributionEmptyMessage = message,
    message => VeteranStatusEmptyMessage = message,
    message => DisabilityStatusEmptyMessage = message,
    message => VisitTypeEmptyMessage = message,
    message => EventTypeEmptyMessage = message,
    message => PantryDayVolumeEmptyMessage = message,
    message => MonthlyVisitsEmptyMessage = message);
  }

    private void LoadAvailableYears()
    {
        // The list is rebuilt from scratch on each call, so repeated activations do not add
        // duplicate years.
        AvailableYears.Clear();

        var currentYear = DateTime.Now.Year;
        var minYear = currentYear;

        // On a first run the database is not queried. Only the current year is offered.
        if (AppFirstRunDetector.IsFirstRun(DatabaseManager.GetDatabasePath()))
        {
            AvailableYears.Add(currentYear);

            if (!AvailableYears.Contains(SelectedYear))
            {
                SelectedYear = currentYear;
            }

            return;
        }

        try
        {
            using var connection = _connectionFactory();
            connection.Open();

            // Takes the first four characters of event_date as the year. The earliest year across
            // all service events sets the lower bound of the list.
            const String sql = @"SELECT MIN(CAST(SUBSTR(event_date, 1, 4) AS INTEGER)) FROM service_events";
            using var cmd = new SqliteCommand(sql, connection);

            var result = cmd.ExecuteScalar();
            // An empty table gives NULL, and a non-numeric or non-positive result is ignored. In
            // those cases minYear stays at the current year. Math.Min also keeps a year later than
            // the current one from shrinking the range.
            if (result != null && result != DBNull.Value && Int32.TryParse(result.ToString(), out var parsed) && parsed > 0)
            {
                minYear = Math.Min(minYear, parsed);
            }
        }
        catch
        {
            // Fall back to current year if query fails.
        }

        // Years are listed newest first. For example, if the current year is Y and the earliest
        // event year is Y-2, the list is Y, Y-1, Y-2.
        for (var year = currentYear; year >= minYear; year--)
        {
            AvailableYears.Add(year);
        }
        if (AvailableYears.Count == 0)
        {
            AvailableYears.Add(currentYear);
        }
   

        // When the previous selection is outside the rebuilt list, the newest year (index 0) is
        // selected. Setting SelectedYear can itself schedule a throttled reload while the view is
        // active.
        if (!AvailableYears.Contains(SelectedYear))
        {
            SelectedYear = AvailableYears[0];
        }
    }

    private void ReloadCharts()
    {
        IsLoading = true;

        try
        {
            // Captured once, so every query in this reload uses the same year even if the
            // selection changes mid-way.
            var year = SelectedYear;
            using var connection = _connectionFactory();
            // The config is re-read on every reload, so changes to the reporting-period start take
            // effect the next time the year changes or the view activates.
            LoadReportingPeriodConfig(connection);
            var (startDate, endDate) = ReportingPeriodHelper.GetReportingPeriodForYear(year, _reportingPeriodStartMonth, _reportingPeriodStartDay);
            // Not cleared by ResetCharts, so after a failed query the label still shows the period
            // that was attempted.
            ReportingPeriodDisplay = ReportingPeriodHelper.FormatReportingPeriodDisplay(startDate, endDate);
            // Both bounds are converted to midnight of their DateOnly days. How the end day is
            // treated (inclusive or exclusive) is left to the StatisticsService queries.
            var start = startDate.ToDateTime(TimeOnly.MinValue);
            var end = endDate.ToDateTime(TimeOnly.MinValue);

            var overall = StatisticsService.GetStatsForDateRange(connection, start, end);
            UniqueHouseholdsServed = overall.UniqueHouseholdsServed;
            TotalPeople = overall.TotalPeople;
            CompletedServices = overall.CompletedServices;
            ManualDeckTotal = overall.DeckTotal;

            var cityBreakdown = StatisticsService.GetStatsByCity(connection, start, end);
            var compositionMetrics = StatisticsService.GetCompositionServed(connection, start, end);
            var raceBreakdown = StatisticsService.GetDemographicsByRace(connection, start, end);
            var veteranBreakdown = StatisticsService.GetDemographicsByVeteranStatus(connection, start, end);
            var disabilityBreakdown = StatisticsService.GetDemographicsByDisabledStatus(connection, start, end);
            var visitTypeBreakdown = StatisticsService.GetVisitTypeBreakdown(connection, start, end);
            var trend = StatisticsService.GetMonthlyVisitsTrend(connection, start, end);
            var pantryVolume = StatisticsService.GetPantryDayVolumeByEvent(connection, start, end);

            // City names are passed through AddressHelper.ToDisplayTitleCase before they are used
            // as slice names. Cities with zero households are dropped by BuildPieSeries.
            CityDistributionSeries = BuildPieSeries(
                cityBreakdown.Select(c => (AddressHelper.ToDisplayTitleCase(c.City), (Double)c.HouseholdsServed)));

            // The four age buckets come from the composition totals, not from a per-row breakdown.
            // Any bucket with zero people is left out of the pie.
            AgeGroupDistributionSeries = BuildPieSeries(new[]
            {
                ("Infant (0-2)", (Double)compositionMetrics.Infant),
                ("Child (2-18)", (Double)compositionMetrics.Children),
                ("Adult (18-55)", (Double)compositionMetrics.Adult),
                ("Senior (55+)", (Double)compositionMetrics.Senior)
            });
            RaceDistributionSeries = BuildPieSeries(
                raceBreakdown.Select(r => (r.Label, (Double)r.Count)));
            VeteranStatusSeries = BuildPieSeries(
                veteranBreakdown.Select(v => (v.Label, (Double)v.Count)));
            DisabilityStatusSeries = BuildPieSeries(
                disabilityBreakdown.Select(d => (d.Label, (Double)d.Count)));
            VisitTypeSeries = BuildPieSeries(
                visitTypeBreakdown.Select(v => (v.Label, (Double)v.Count)));
            // The event-type pie is built from completion counts already returned with the overall
            // stats, so no extra query is needed.
            EventTypeSeries = BuildPieSeries(new[]
            {
          ("Pantry Day", (Double)overall.PantryDayCompletions),
          ("Appointment", (Double)overall.AppointmentCompletions),
          ("Self Serve", (Double)overall.SelfServeCompletions)
            });

            BuildMonthlyVisitsChart(year, trend);
            BuildPantryDayVolumeChart(pantryVolume);
        }
        catch
        {
            // Any exception from the connection, config read or statistics calls lands here. All
            // counts go to zero and all charts go empty, so figures from the previous year are
            // never shown as if they belonged to this one.
            ResetCharts();
        }
        finally
        {
            // Runs on both the success and failure paths, so the loading flag is always cleared.
            IsLoading = false;
        }
    }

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
        MonthlyVisitsSeries = Array.Empty<ISeries>();
        PantryDayVolumeSeries = Array.Empty<ISeries>();
        MonthlyVisitsXAxes = Array.Empty<Axis>();
        MonthlyVisitsYAxes = Array.Empty<Axis>();
        PantryDayVolumeXAxes = Array.Empty<Axis>();
        PantryDayVolumeYAxes = Array.Empty<Axis>();
    }

    /// <summary>
    /// Turns name/value pairs into one PieSeries per slice, so each slice gets its own legend
    /// entry, color and tooltip.
    /// </summary>
    private static ISeries[] BuildPieSeries(IEnumerable<(String Name, Double Value)> slices)
    {
        // Zero and negative values are dropped first. If nothing is left, the method returns an
        // empty array and the chart's empty message can show.
        var nonZeroSlices = slices.Where(s => s.Value > 0).ToList();
        if (nonZeroSlices.Count == 0)
        {
            return Array.Empty<ISeries>();
        }

        // The total covers only the kept slices. For slices 30, 10 and 0, the total is 40, and the
        // tooltips read "30 (75%)" and "10 (25%)".
        var total = nonZeroSlices.Sum(s => s.Value);
        var result = new ISeries[nonZeroSlices.Count];
        for (var i = 0; i < nonZeroSlices.Count; i++)
        {
            var (name, value) = nonZeroSlices[i];
            // Colors are taken by position and wrap with modulo, so more slices than palette
            // entries reuse colors from the start.
            var color = ChartColors.Colors[i % ChartColors.Colors.Length];
            var percent = total > 0 ? 100.0 * value / total : 0;
            result[i] = new PieSeries<Double>
            {
                Values = new[] { value },
                Name = name,
                Fill = new SolidColorPaint(color),
                Stroke = new SolidColorPaint(new SKColor(251, 245, 233)) { StrokeThickness = 1 },
                DataLabelsPaint = null,
                ToolTipLabelFormatter = _ => $"{value:N0} ({percent:0}%)"
            };
        }

        return result;
    }

    private void BuildMonthlyVisitsChart(Int32 year, IReadOnlyList<MonthlyVisitsTrend> monthlyTrend)
    {
        // Month strings that do not parse as "yyyy-MM" are skipped. The key is the calendar month
        // only, so if the reporting period spans two calendar years, the counts for the same month
        // number from both years are added together into one bar.
        var countsByMonth = monthlyTrend
          .Where(t => DateTime.TryParseExact(
              t.Month + "-01", "yyyy-MM-dd",
              null,
              System.Globalization.DateTimeStyles.None, out _))
          .GroupBy(
              t => DateTime.ParseExact(
                  t.Month + "-01", "yyyy-MM-dd",
                  null).Month,
              t => (Double)t.Count)
          .ToDictionary(g => g.Key, g => g.Sum());

        // There are always twelve slots, indexed by month minus one. A month with no rows stays at
        // zero. For example, a row whose month text ends in -03 with count 5 lands in slot 2,
        // under the "Mar" label.
        var dataPoints = new Double[12];
        for (var month = 1; month <= 12; month++)
        {
            dataPoints[month - 1] = countsByMonth.TryGetValue(month, out var c) ? c : 0;
        }

        MonthlyVisitsSeries = new ISeries[]
        {
      new ColumnSeries<Double>
      {
        Values = dataPoints,
        Name = "Completed Services",
        Fill = new SolidColorPaint(ChartColors.Colors[1]),
        Stroke = null
      }
        };

        MonthlyVisitsXAxes = new Axis[]
        {
      new()
      {
        // The labels are fixed from January to December whatever month the reporting period starts
        // in. Slot order follows calendar month, not period order.
        Labels = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" },
        LabelsPaint = new SolidColorPaint(new SKColor(BrandColors.SoilRed, BrandColors.SoilGreen, BrandColors.SoilBlue)),
        TextSize = 12
      }
        };

        MonthlyVisitsYAxes = new Axis[]
        {
      new()
      {
        // MinLimit 0 anchors the value axis at zero, so small counts are not drawn against a
        // raised baseline.
        MinLimit = 0,
        LabelsPaint = new SolidColorPaint(new SKColor(BrandColors.SoilRed, BrandColors.SoilGreen, BrandColors.SoilBlue)),
        SeparatorsPaint = new SolidColorPaint(new SKColor(224, 216, 196)) { StrokeThickness = 1 },
        TextSize = 12
      }
        };
    }

    private void BuildPantryDayVolumeChart(IReadOnlyList<PantryDayBreakdown> pantryVolume)
    {
        // Sorted by date so the bars read left to right in time order, whatever order the service
        // returned them in.
        var ordered = pantryVolume.OrderBy(v => v.PantryDate).ToList();
        if (ordered.Count == 0)
        {
            // With no pantry days, the series and both axes are cleared so the chart shows nothing
            // rather than the previous year's bars.
            PantryDayVolumeSeries = Array.Empty<ISeries>();
            PantryDayVolumeXAxes = Array.Empty<Axis>();
            PantryDayVolumeYAxes = Array.Empty<Axis>();
            return;
        }

        var values = ordered.Select(v => (Double)v.CompletedServices).ToArray();
        // The labels match the values one to one, because both are projected from the same sorted
        // list.
        var labels = ordered.Select(v => v.PantryDate.ToString("MMM d")).ToArray();

        PantryDayVolumeSeries = new ISeries[]
        {
      new ColumnSeries<Double>
      {
        Values = values,
        Name = "Completed Services",
        Fill = new SolidColorPaint(ChartColors.Colors[2]),
        Stroke = null
      }
        };

        PantryDayVolumeXAxes = new Axis[]
        {
      new()
      {
        Labels = labels,
        LabelsRotation = labels.Length > 12 ? 35 : 0,
        LabelsPaint = new SolidColorPaint(new SKColor(BrandColors.SoilRed, BrandColors.SoilGreen, BrandColors.SoilBlue)),
        TextSize = 11
      }
        };

        PantryDayVolumeYAxes = new Axis[]
        {
      new()
      {
        MinLimit = 0,
        LabelsPaint = new SolidColorPaint(new SKColor(BrandColors.SoilRed, BrandColors.SoilGreen, BrandColors.SoilBlue)),
        SeparatorsPaint = new SolidColorPaint(new SKColor(224, 216, 196)) { StrokeThickness = 1 },
        TextSize = 12
      }
        };
    }

    /// <summary>
    /// Export and print call this to rebuild the period from the current selection and freshly read
    /// config. It returns both the midnight DateTime bounds used for queries and the DateOnly
    /// bounds passed to the PDF.
    /// </summary>
    private (DateTime Start, DateTime End, DateOnly PeriodStart, DateOnly PeriodEnd) GetSelectedReportingPeriod()
    {
        // This short-lived connection is used only for the config read. PDF generation later opens
        // its own connection.
        using var connection = _connectionFactory();
        LoadReportingPeriodConfig(connection);
        var (periodStart, periodEnd) = ReportingPeriodHelper.GetReportingPeriodForYear(SelectedYear, _reportingPeriodStartMonth, _reportingPeriodStartDay);
        return (periodStart.ToDateTime(TimeOnly.MinValue), periodEnd.ToDateTime(TimeOnly.MinValue), periodStart, periodEnd);
    }

    private void LoadReportingPeriodConfig(SqliteConnection connection)
    {
        // Both parts of the start date fall back to 1 when the key is missing or its value is not
        // an integer.
        _reportingPeriodStartMonth = ReadConfigInt(connection, ConfigKeyReportingPeriodStartMonth, 1);
        _reportingPeriodStartDay = ReadConfigInt(connection, ConfigKeyReportingPeriodStartDay, 1);
    }

    private static Int32 ReadConfigInt(SqliteConnection connection, String key, Int32 defaultValue)
    {
        // The connection goes through DatabaseManager.OpenWithForeignKeys before each query.
        // ReadConfigInt is called twice in a row on the same connection.
        DatabaseManager.OpenWithForeignKeys(connection);

        const String sql = @"
        SELECT value FROM config WHERE key = @key";

        using var cmd = new SqliteCommand(sql, connection);
        cmd.Parameters.AddWithValue("@key", key);

        var value = cmd.ExecuteScalar();
        // A missing row gives null, and a NULL value turns into an empty string that fails
        // TryParse. In both cases the supplied default is returned.
        return value != null && Int32.TryParse(value.ToString(), out var parsed) ? parsed : defaultValue;
    }

    private async Task ExecuteExportPdfAsync()
    {
        var year = SelectedYear;
        var suggestedName = $"YearlyReport-{year}.pdf";

        // The view handles the interaction and returns the chosen path. A null, empty or
        // whitespace result is treated as a cancelled save, and nothing is written.
        var path = await SaveYearlyPdfPicker.Handle(suggestedName).FirstAsync();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Read on the calling thread before the work moves to the thread pool, so the background
        // task uses a fixed period and year.
        var (startDate, endDate, periodStart, periodEnd) = GetSelectedReportingPeriod();

        // PDF generation runs off the UI thread with a new connection. Exceptions it throws
        // propagate through the awaited task to the command.
        await Task.Run(() =>
        {
            using var connection = _connectionFactory();
            ReportService.GenerateStatisticsPdf(connection, startDate, endDate, path, periodStart, periodEnd);
        }).ConfigureAwait(false);
    }

    private async Task ExecutePrintAsync()
    {
        var year = SelectedYear;
        // The random GUID suffix keeps repeated prints of the same year from colliding with, or
        // overwriting, a temp file that a viewer still has open.
        var tempPath = Path.Combine(Path.GetTempPath(), $"YearlyReport-{year}_{Guid.NewGuid():N}.pdf");

        var (startDate, endDate, periodStart, periodEnd) = GetSelectedReportingPeriod();

        try
        {
            await Task.Run(() =>
            {
                using var connection = _connectionFactory();
                ReportService.GenerateStatisticsPdf(connection, startDate, endDate, tempPath, periodStart, periodEnd);
            }).ConfigureAwait(false);

            // After ConfigureAwait(false) the code may resume on a pool thread, so launching the
            // viewer is posted back to the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() => OpenInDefaultViewer(tempPath));
        }
        finally
        {
            // In the finally block, so the temp file is scheduled for deletion even when
            // generation or opening fails.
            ScheduleTempPdfCleanup(tempPath);
        }
    }

  // Keep temp report alive long enough for the OS/default viewer to open it.
  private static void ScheduleTempPdfCleanup(String tempPath)
    {
        // Fire-and-forget: the print command completes without waiting for the delay or the
        // deletion.
        _ = Task.Run(async () =>
        {
            await Task.Delay(10000).ConfigureAwait(false); // 10 seconds
            try
            {
                // The file may never have been written if generation failed, so existence is
                // checked before deleting. Errors such as a viewer still holding the file are
                // swallowed.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best effort cleanup.
            }
        });
    }

    private static void OpenInDefaultViewer(String path)
    {
        try
        {
            // UseShellExecute hands the PDF path to the operating system, which opens it with
            // whatever application is associated with the file type, instead of treating the path
            // as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch
        {
            // Best effort - ignore if no viewer is available.
        }
    }
}
