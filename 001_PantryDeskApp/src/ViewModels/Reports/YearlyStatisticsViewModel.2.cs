/*
 * Drives the yearly report dashboard. LoadYears fills the year list and picks a default.
 * LoadSelectedYearStatistics then fetches household, people and completed-service counts plus city
 * and age-group pie charts for SelectedYear. A year of zero serves as the nothing-selected state,
 * and SwitchViewCommand sets two tab flags together.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using LiveChartsCore;
using PantryDeskCore.Reporting;
using ReactiveUI;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Services;

namespace PantryDeskApp.ViewModels.Reports;

/// <summary>
/// Class-convention parallel of MonthlyStatisticsViewModel — reads an aggregated
/// view of the selected year's service records.
/// </summary>
public class YearlyStatisticsViewModel : ViewModelBase
{
    private readonly YearlyStatisticsService _service = new();

    public ObservableCollection<int> AvailableYears { get; } = new();

    /// <summary>
    /// Zero means no year is chosen yet; both load methods test for it.
    /// </summary>
    public int SelectedYear { get => field; set => SetProperty(ref field, value); }

    public ReactiveCommand<Unit, Unit> ExportPdfCommand { get; }
    public ReactiveCommand<Unit, Unit> PrintCommand { get; }

    public string ReportingPeriodDisplay { get => field; set => SetProperty(ref field, value); } = string.Empty;
    public int UniqueHouseholdsServed { get => field; set => SetProperty(ref field, value); }
    public int TotalPeople { get => field; set => SetProperty(ref field, value); }
    public int CompletedServices { get => field; set => SetProperty(ref field, value); }
    public int ManualDeckTotal { get => field; set => SetProperty(ref field, value); }

    /// <summary>
    /// SwitchViewCommand sets both flags at once, so at most one is true, and any other name clears
    /// both.
    /// </summary>
    public bool IsDemographicsActive { get; private set => SetProperty(ref field, value); }
    public bool IsServicesActive { get; private set => SetProperty(ref field, value); }

    public bool HasChartData { get; private set => SetProperty(ref field, value); }
    public ISeries[] CityDistributionSeries { get; set => SetProperty(ref field, value); }
    public string CityDistributionEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;
    public ISeries[] AgeGroupDistributionSeries { get; set => SetProperty(ref field, value); } = [];
    public string AgeGroupDistributionEmptyMessage { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public ReactiveCommand<string, Unit> SwitchViewCommand { get; }

    public YearlyStatisticsViewModel()
    {
        CityDistributionSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        CityDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        AgeGroupDistributionSeries = StatisticsChartConfiguration.CreateEmptyPieSeries();
        AgeGroupDistributionEmptyMessage = StatisticsChartConfiguration.EmptyStateMessage;

        SwitchViewCommand = ReactiveCommand.Create<string>(name =>
        {
            IsDemographicsActive = name == "Demographics";
            IsServicesActive = name == "Services";
        });
    }

    /// <summary>
    /// Picks a default only while SelectedYear is still zero: the current local year if the service
    /// lists it, otherwise the service's fallback value. Example: a list holding only the previous
    /// year still leads to the fallback, not to that listed year.
    /// </summary>
    public void LoadYears()
    {
        AvailableYears.Clear();

        var years = _service.GetAvailableYears();
        AvailableYears.AddRange(years);

        if (SelectedYear == 0)
        {
            var currentYear = DateTime.Now.Year;
            SelectedYear = years.Contains(currentYear) ? currentYear : _service.CreateFallbackSelection();
        }
    }

    public void LoadSelectedYearStatistics()
    {
        // Zero resets the label and the three counts but leaves both pie series as they were.
        if (SelectedYear == 0)
        {
            ReportingPeriodDisplay = string.Empty;
            UniqueHouseholdsServed = 0;
            TotalPeople = 0;
            CompletedServices = 0;

            return;
        }

        // The label is just the year number as text.
        ReportingPeriodDisplay = SelectedYear.ToString();

        UniqueHouseholdsServed = _service.GetUniqueHouseholdCountForYear(SelectedYear);

        TotalPeople = _service.GetPeopleServedForYear(SelectedYear);

        CompletedServices = _service.GetCompletedServicesForYear(SelectedYear);

        // These rebuilds replace only the series; the empty-state messages keep the values set in
        // the constructor.
        AgeGroupDistributionSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetAgeGroupDistributionForYear(SelectedYear));

        CityDistributionSeries = StatisticsChartConfiguration.BuildPieSeriesFromData(
            _service.GetCityDistributionForYear(SelectedYear));
    }
}
