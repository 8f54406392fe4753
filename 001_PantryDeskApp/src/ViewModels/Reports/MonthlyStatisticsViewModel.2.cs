/*
 * Drives the monthly report dashboard. LoadMonths fills the month picker from the statistics
 * service and picks a default month. LoadSelectedMonthStatistics then pulls the KPI counts,
 * keep-together groups, carton weight and every distribution chart for the chosen year and month.
 * It finishes by calling LoadMonthlyServiceVisitOrder, which builds the per-day column chart and
 * regroups the same per-day counts into quadrant-ordered groups. SelectedMonth is the state every
 * load reads, so the month list is normally loaded before statistics. SwitchViewCommand sets five
 * tab flags together.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using PantryDeskCore.Reporting;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Reports;

/// <summary>
/// View-model backing the Monthly Report dashboard. Reads an aggregated
/// view of the selected month's service records.
/// </summary>
public partial class MonthlyStatisticsViewModel : ViewModelBase
{
    /// <summary>
    /// One service instance per view-model, reused by every query; each month query passes the Year
    /// and Month taken from SelectedMonth.Value.
    /// </summary>
    private readonly MonthlyStatisticsService _service = new();

    /// <summary>
    /// Options for the month picker; LoadMonths clears it before refilling, so repeated calls do
    /// not stack earlier entries on top of new ones.
    /// </summary>
    public ObservableCollection<ReportPeriodOption> AvailableMonths { get; } = new();

    /// <summary>
    /// A null value is the no-selection state: LoadSelectedMonthStatistics then resets every figure
    /// to zero or an empty chart instead of querying.
    /// </summary>
    public ReportPeriodOption? SelectedMonth { get => field; set => SetProperty(ref field, value); }

    public ReactiveCommand<Unit, Unit> ExportPdfCommand { get; }
    public ReactiveCommand<Unit, Unit> PrintCommand { get; }

    public string ReportingPeriodDisplay { get => field; set => SetProperty(ref field, value); } = string.Empty;
    public int UniqueHouseholdsServed { get => field; set => SetProperty(ref field, value); }
    public int TotalPeople { get => field; set => SetProperty(ref field, value); }
    public int CompletedServices { get => field; set => SetProperty(ref field, value); }
    /// <summary>
    /// Filled from the service in LoadSelectedMonthStatistics, unlike MonthlyServiceVisitOrder,
    /// which is assembled here from per-day counts.
    /// </summary>
    public ObservableCollection<KeepTogetherGroup> KeepTogetherGroups { get; } = new();
    public decimal TotalCartonWeight { get; set => SetProperty(ref field, value); }

    /// <summary>
    /// SwitchViewCommand assigns all five flags in one call, each comparing the same name to a
    /// different literal. At most one can be true, and an unrecognised name clears all five.
    /// </summary>
    public bool IsVolunteerSummaryActive { get; private set => SetProperty(ref field, value); }
    public bool IsServicesActive { get; private set => SetProperty(ref field, value); }
    public bool IsHouseholdsActive { get; private set => SetProperty(ref field, value); }
    public bool IsPetitionsActive { get; private set => SetProperty(ref field, value); }
    public bool IsFoodDeliveriesActive { get; private set => SetProperty(ref field, value); }

    public ReactiveCommand<string, Unit> SwitchViewCommand { get; }

    /// <summary>
    /// Quadrant-ordered groups of per-day rows; LoadMonthlyServiceVisitOrder clears and rebuilds it
    /// on every call.
    /// </summary>
    public ObservableCollection<KeepTogetherGroup> MonthlyServiceVisitOrder { get; } = new();

    // Monthly chart series: completed services per day of the selected month.
    public ISeries[] ServiceVolumeByDaySeries { get; set => SetProperty(ref field, value); } = [];
    public Axis[] ServiceVolumeByDayXAxes { get; set => SetProperty(ref field, value); } = [];
    public Axis[] ServiceVolumeByDayYAxes { get; set => SetProperty(ref field, value); } = [];
    public string ServiceVolumeByDayEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    // Visit type mix donut: one slice per distinct visit type across the
    // selected month's completed services.
    public ISeries[] VisitTypeSeries { get; set => SetProperty(ref field, value); } = [];
    public string VisitTypeEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    // Event type mix donut: one slice per distinct event type across the
    // selected month's completed services.
    public ISeries[] EventTypeSeries { get; set => SetProperty(ref field, value); } = [];
    public string EventTypeEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public ISeries[] PantryDayVolumeSeries { get; set => SetProperty(ref field, value); } = [];
    public Axis[] PantryDayVolumeXAxes { get; set => SetProperty(ref field, value); } = [];
    public Axis[] PantryDayVolumeYAxes { get; set => SetProperty(ref field, value); } = [];
    public string PantryDayVolumeEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    /// <summary>
    /// Seeds the demographic, day-volume and type charts with empty series and the shared
    /// empty-state message. Bindings therefore see non-null arrays before any month has been
    /// loaded.
    /// </summary>
    public MonthlyStatisticsViewModel()
    {
        CityDistributionSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        CityDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        AgeGroupDistributionSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        AgeGroupDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        RaceDistributionSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        RaceDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        VeteranStatusSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        VeteranStatusEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        DisabilityStatusSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        DisabilityStatusEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        ServiceVolumeByDaySeries = SkiaStatisticsChartConfiguration.CreateEmptyColumnSeries();
        ServiceVolumeByDayXAxes = SkiaStatisticsChartConfiguration.CreateEmptyAxes();
        ServiceVolumeByDayYAxes = SkiaStatisticsChartConfiguration.CreateEmptyAxes();
        ServiceVolumeByDayEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        VisitTypeSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        VisitTypeEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        EventTypeSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        EventTypeEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        // Example: passing "Services" makes IsServicesActive true and the other four flags false.
        SwitchViewCommand = ReactiveCommand.Create<string>(name =>
        {
            IsVolunteerSummaryActive = name == "VolunteerSummary";
            IsServicesActive = name == "Services";
            IsHouseholdsActive = name == "Households";
            IsPetitionsActive = name == "Petitions";
            IsFoodDeliveriesActive = name == "FoodDeliveries";
        });
    }

    /// <summary>
    /// Reloads the month list. A default is chosen only when no month is selected yet, so an
    /// existing selection is kept even if the new list no longer contains it.
    /// </summary>
    public void LoadMonths()
    {
        AvailableMonths.Clear();

        var months = _service.GetAvailableMonths();
        AvailableMonths.AddRange(months);

        if (SelectedMonth is null)
        {
            // Default order: first the option matching the service's current month on both year
            // and month, then the first listed option, then a fallback built by the service. With
            // an empty list, the fallback is always used.
            var currentMonth = _service.GetCurrentMonth();
            var matchingMonth = months.FirstOrDefault(m =>
                m.Value.Year == currentMonth.Year &&
                m.Value.Month == currentMonth.Month);
            matchingMonth ??= months.FirstOrDefault()
                ?? _service.CreateFallbackSelection();

            SelectedMonth = matchingMonth;
        }
    }

    /// <summary>
    /// Refreshes every figure for SelectedMonth. With no selection, it zeroes the counts, clears
    /// the groups, restores the empty charts and still calls LoadMonthlyServiceVisitOrder, so the
    /// visit-order list is emptied as well.
    /// </summary>
    public void LoadSelectedMonthStatistics()
    {
        if (SelectedMonth is null)
        {
            ReportingPeriodDisplay = string.Empty;
            UniqueHouseholdsServed = 0;
            TotalPeople = 0;
            CompletedServices = 0;

            KeepTogetherGroups.Clear();
            TotalCartonWeight = 0;

            AgeGroupDistributionSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
            AgeGroupDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;
            CityDistributionSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
            CityDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;
            RaceDistributionSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
            RaceDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;
            VeteranStatusSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
            VeteranStatusEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;
            DisabilityStatusSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
            DisabilityStatusEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

            // The day-volume chart is reset here because LoadMonthlyServiceVisitOrder returns
            // early on a null selection and does not touch these properties.
            ServiceVolumeByDaySeries = SkiaStatisticsChartConfiguration.CreateEmptyColumnSeries();
            ServiceVolumeByDayXAxes = SkiaStatisticsChartConfiguration.CreateEmptyAxes();
            ServiceVolumeByDayYAxes = SkiaStatisticsChartConfiguration.CreateEmptyAxes();
            ServiceVolumeByDayEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

            VisitTypeSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
            VisitTypeEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

            EventTypeSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
            EventTypeEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

            LoadMonthlyServiceVisitOrder();
            return;
        }

        // The label is the option's Name, not a formatted date. Every query below receives the
        // same year and month pair from SelectedMonth.Value.
        ReportingPeriodDisplay = SelectedMonth.Name;

        UniqueHouseholdsServed = _service.GetUniqueHouseholdCountForMonth(
            SelectedMonth.Value.Year,
            SelectedMonth.Value.Month);

        TotalPeople = _service.GetPeopleServedForMonth(
            SelectedMonth.Value.Year,
            SelectedMonth.Value.Month);

        CompletedServices = _service.GetCompletedServicesForMonth(
            SelectedMonth.Value.Year,
            SelectedMonth.Value.Month);

        // Cleared before refilling, so groups from the previously selected month do not remain.
        KeepTogetherGroups.Clear();
        foreach (var group in _service.GetKeepTogetherGroupsForMonth(
                     SelectedMonth.Value.Year,
                     SelectedMonth.Value.Month))
        {
            KeepTogetherGroups.Add(group);
        }

        TotalCartonWeight = _service.GetTotalCartonWeightForMonth(
            SelectedMonth.Value.Year,
            SelectedMonth.Value.Month);

        // The demographic pies keep the generic empty-state message whatever the query returns.
        // The visit and event type charts below instead get a month-specific message when no rows
        // come back.
        AgeGroupDistributionSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetAgeGroupDistributionForMonth(
                SelectedMonth.Value.Year,
                SelectedMonth.Value.Month));
        AgeGroupDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        CityDistributionSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetCityDistributionForMonth(
                SelectedMonth.Value.Year,
                SelectedMonth.Value.Month));
        CityDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        RaceDistributionSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetRaceDistributionForMonth(
                SelectedMonth.Value.Year,
                SelectedMonth.Value.Month));
        RaceDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        VeteranStatusSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetVeteranStatusDistributionForMonth(
                SelectedMonth.Value.Year,
                SelectedMonth.Value.Month));
        VeteranStatusEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        DisabilityStatusSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetDisabilityStatusDistributionForMonth(
                SelectedMonth.Value.Year,
                SelectedMonth.Value.Month));
        DisabilityStatusEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        // The count is checked on the raw distribution, not on the built series, so the
        // month-named message appears exactly when the service returns no visit types. Example:
        // zero rows produces "No completed services on record for " followed by the option's Name.
        var visitTypeData = _service.GetVisitTypeDistributionForMonth(
            SelectedMonth.Value.Year,
            SelectedMonth.Value.Month);
        VisitTypeSeries = StatisticsChartConfiguration.BuildVisitTypePieSeriesFromData(visitTypeData);
        VisitTypeEmptyMessage = visitTypeData.Count == 0
            ? $"No completed services on record for {SelectedMonth.Name}."
            : StatisticsChartConfiguration.EmptyStateMessage;

        // Event types go through the same visit-type pie builder and follow the same empty-message
        // rule.
        var eventTypeData = _service.GetEventTypeDistributionForMonth(
            SelectedMonth.Value.Year,
            SelectedMonth.Value.Month);
        EventTypeSeries = StatisticsChartConfiguration.BuildVisitTypePieSeriesFromData(eventTypeData);
        EventTypeEmptyMessage = eventTypeData.Count == 0
            ? $"No completed services on record for {SelectedMonth.Name}."
            : StatisticsChartConfiguration.EmptyStateMessage;

        // Runs last, so the day-volume chart and quadrant groups are built for the same month as
        // the figures above.
        LoadMonthlyServiceVisitOrder();
    }

    /// <summary>
    /// Builds both the day-volume column chart and the quadrant visit order from a single per-day
    /// query. The group list is cleared first, so a null selection leaves it empty while the chart
    /// properties keep their previous values.
    /// </summary>
    private void LoadMonthlyServiceVisitOrder()
    {
        MonthlyServiceVisitOrder.Clear();

        if (SelectedMonth is null)
        {
            return;
        }

        var dayVolumes = _service.GetServiceVolumeByDayForMonth(
            SelectedMonth.Value.Year,
            SelectedMonth.Value.Month);

        // The series and both axes come from the same dayVolumes list, which keeps bars and axis
        // labels aligned.
        ServiceVolumeByDaySeries = SkiaStatisticsChartConfiguration.BuildServiceVolumeByDaySeriesFromData(dayVolumes);
        ServiceVolumeByDayXAxes = SkiaStatisticsChartConfiguration.BuildServiceVolumeByDayXAxes(dayVolumes);
        ServiceVolumeByDayYAxes = SkiaStatisticsChartConfiguration.BuildServiceVolumeByDayYAxes(dayVolumes);
        ServiceVolumeByDayEmptyMessage = dayVolumes.Count == 0
            ? $"No completed services on record for {SelectedMonth.Name}."
            : StatisticsChartConfiguration.EmptyStateMessage;

        // Geographic quadrant order: West / North / East / South. Quadrants
        // are auto-placed from the per-day counts loaded above.
        QuadrantOrderClassifier.AutoPlaceZipsIntoQuadrants(dayVolumes);
        // The array alone fixes the output order of groups: West, North, East, South. A quadrant
        // value not listed here never produces a group. The auto-place call above runs before any
        // Classify call in the loop.
        var quadrantOrder = new[]
        {
            ServiceVolumeQuadrant.West,
            ServiceVolumeQuadrant.North,
            ServiceVolumeQuadrant.East,
            ServiceVolumeQuadrant.South,
        };

        foreach (var quadrant in quadrantOrder)
        {
            // The full day list is filtered once per quadrant, so each day lands in whichever
            // group Classify returns for its DayNumber. A quadrant with no days is skipped rather
            // than added as an empty group.
            var quadrantDays = dayVolumes
                .Where(d => QuadrantOrderClassifier.Classify(d.DayNumber) == quadrant)
                .ToList();

            if (quadrantDays.Count == 0)
                continue;

            // Rows are sorted by day number. The day number string is both the label and the
            // GroupKey, and the West split below parses that key back to an int.
            var rows = quadrantDays
                .OrderBy(d => d.DayNumber)
                .Select(d => new PantryDayVisitRow(
                    d.DayNumber.ToString(),
                    d.ServiceCount,
                    d.DayNumber.ToString()))
                .ToList();

            // The West quadrant splits into two sub-sections: the 3993
            // outlier is listed separately from the rest of the quadrant.
            if (quadrant == ServiceVolumeQuadrant.West)
            {
                // Rows whose GroupKey parses to 3993 form a separate West-Outlier group, added
                // right after the main West group; each sub-group is added only when non-empty.
                // Example: West keys 2, 3993 and 9 yield West with 2 and 9, then West-Outlier with
                // 3993, keeping the sorted order.
                var mainRows = rows.Where(r => int.Parse(r.GroupKey) != 3993).ToList();
                var outlierRows = rows.Where(r => int.Parse(r.GroupKey) == 3993).ToList();

                if (mainRows.Count > 0)
                {
                    MonthlyServiceVisitOrder.Add(new KeepTogetherGroup(
                        QuadrantOrderClassifier.DisplayNameFor(quadrant),
                        mainRows,
                        "zips"));
                }

                if (outlierRows.Count > 0)
                {
                    MonthlyServiceVisitOrder.Add(new KeepTogetherGroup(
                        "West-Outlier",
                        outlierRows,
                        "zips"));
                }
            }
            else
            {
                // Every other quadrant becomes one group labelled by DisplayNameFor, tagged with
                // the same "zips" string as the West groups.
                MonthlyServiceVisitOrder.Add(new KeepTogetherGroup(
                    QuadrantOrderClassifier.DisplayNameFor(quadrant),
                    rows,
                    "zips"));
            }
        }
    }
}

/// <summary>
/// Month picker entry: Name is the display label, and only Value's Year and Month are read by the
/// lookups above.
/// </summary>
public record ReportPeriodOption(string Name, DateTime Value);
