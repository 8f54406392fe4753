/*
 * Drives the pantry day dashboard. LoadPantryDays fills the day picker and picks a default.
 * LoadSelectedPantryDayStatistics then queries the service for household and people counts, the
 * returning-versus-new split and five demographic pie charts, each keyed by the selected option's
 * Date and DayNumber together. After the pies are rebuilt, HasChartData is derived from whether
 * any of the five series holds elements.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LiveChartsCore;
using PantryDeskCore.Reporting;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Services;

namespace PantryDeskApp.ViewModels.Reports;

/// <summary>
/// View-model backing the Pantry Day dashboard. Populates unique household count
/// for the selected pantry day.
/// </summary>
public class PantryDayStatisticsViewModel : ViewModelBase
{
    /// <summary>
    /// A single service instance is shared by every lookup in this view-model.
    /// </summary>
    private readonly PantryDayStatisticsService _service = new();

    public ObservableCollection<PantryDayOption> AvailablePantryDays { get; } = new();

    /// <summary>
    /// A null value makes the statistics load zero the four counts and stop before any query runs.
    /// </summary>
    public PantryDayOption? SelectedPantryDay { get => field; set => SetProperty(ref field, value); }

    public int UniqueHouseholdsServed { get => field; set => SetProperty(ref field, value); }
    public int TotalPeople { get => field; set => SetProperty(ref field, value); }
    public int ReturningHouseholds { get => field; set => SetProperty(ref field, value); }
    public int NewHouseholds { get => field; set => SetProperty(ref field, value); }

    /// <summary>
    /// True when the currently selected pantry day has any service rows; controls
    /// whether the Pantry Day page shows the chart + KPI cards or the
    /// period-scoped placeholder.
    /// </summary>
    public bool HasChartData { get => field; private set => SetProperty(ref field, value); }

    public ISeries[] CityDistributionSeries { get => field; set => SetProperty(ref field, value); }
    public string CityDistributionEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public ISeries[] AgeGroupDistributionSeries { get => field; set => SetProperty(ref field, value); } = [];
    public string AgeGroupDistributionEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public ISeries[] RaceDistributionSeries { get => field; set => SetProperty(ref field, value); } = [];
    public string RaceDistributionEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public ISeries[] VeteranStatusSeries { get => field; set => SetProperty(ref field, value); } = [];
    public string VeteranStatusEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public ISeries[] DisabilityStatusSeries { get => field; set => SetProperty(ref field, value); } = [];
    public string DisabilityStatusEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    /// <summary>
    /// Seeds all five pies with empty series and the shared message, so the view binds to non-null
    /// arrays before the first load.
    /// </summary>
    public PantryDayStatisticsViewModel()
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
    }

    /// <summary>
    /// Same default rule as the monthly view. An existing selection is kept; otherwise it takes the
    /// option matching the service's current pantry day, then the first option, then a
    /// service-built fallback. The match requires both Date and DayNumber, so two entries sharing a
    /// date but with different day numbers stay distinct.
    /// </summary>
    public void LoadPantryDays()
    {
        AvailablePantryDays.Clear();

        var days = _service.GetAvailablePantryDays();
        AvailablePantryDays.AddRange(days);

        if (SelectedPantryDay is null)
        {
            var currentDay = _service.GetCurrentPantryDay();
            var matchingDay = days.FirstOrDefault(d =>
                d.Value.Date == currentDay.Date &&
                d.Value.DayNumber == currentDay.DayNumber);
            matchingDay ??= days.FirstOrDefault()
                ?? _service.CreateFallbackSelection();

            SelectedPantryDay = matchingDay;
        }
    }

    public void LoadSelectedPantryDayStatistics()
    {
        // Only the four counts are reset here; the pie series and HasChartData keep whatever the
        // previous load set.
        if (SelectedPantryDay is null)
        {
            UniqueHouseholdsServed = 0;
            TotalPeople = 0;
            ReturningHouseholds = 0;
            NewHouseholds = 0;
            return;
        }

        UniqueHouseholdsServed = _service.GetUniqueHouseholdCountForPantryDay(
            SelectedPantryDay.Value.Date,
            SelectedPantryDay.Value.DayNumber);

        // The tuple call that follows fills ReturningHouseholds and NewHouseholds in a single
        // deconstructing assignment.
        TotalPeople = _service.GetPeopleServedForPantryDay(
            SelectedPantryDay.Value.Date,
            SelectedPantryDay.Value.DayNumber);

        (ReturningHouseholds, NewHouseholds) = _service.GetReturningVsNewHouseholdCounts(
            SelectedPantryDay.Value.Date,
            SelectedPantryDay.Value.DayNumber);

        // Each pie gets the generic empty-state message whether or not data came back. Choosing
        // between charts and the placeholder is left to HasChartData, computed after all five are
        // built.
        CityDistributionSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetCityDistributionForPantryDay(
                SelectedPantryDay.Value.Date,
                SelectedPantryDay.Value.DayNumber));
        CityDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        AgeGroupDistributionSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetAgeGroupDistributionForPantryDay(
                SelectedPantryDay.Value.Date,
                SelectedPantryDay.Value.DayNumber));
        AgeGroupDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        RaceDistributionSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetRaceDistributionForPantryDay(
                SelectedPantryDay.Value.Date,
                SelectedPantryDay.Value.DayNumber));
        RaceDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        VeteranStatusSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetVeteranStatusDistributionForPantryDay(
                SelectedPantryDay.Value.Date,
                SelectedPantryDay.Value.DayNumber));
        VeteranStatusEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        DisabilityStatusSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetDisabilityStatusDistributionForPantryDay(
                SelectedPantryDay.Value.Date,
                SelectedPantryDay.Value.DayNumber));
        DisabilityStatusEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        // True when at least one series has an element; the null-conditional Length on a null
        // array compares as false. Example: only the city pie has slices gives true, while five
        // empty arrays give false.
        HasChartData = CityDistributionSeries?.Length > 0
            || AgeGroupDistributionSeries?.Length > 0
            || RaceDistributionSeries?.Length > 0
            || VeteranStatusSeries?.Length > 0
            || DisabilityStatusSeries?.Length > 0;
    }
}

/// <summary>
/// Picker entry pairing display text with the service's pantry-day value, whose Date and DayNumber
/// key every query.
/// </summary>
public record PantryDayOption(string Display, PantryDayStatisticsService.PantryDay Value);
