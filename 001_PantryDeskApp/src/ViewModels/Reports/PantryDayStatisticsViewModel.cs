/*
 * Loads attendance and demographic statistics for one pantry day and exposes them as bindable
 * counts and pie chart series. When the view activates, it sets the empty-chart messages, fills
 * the day picker from the database, selects the first day returned and loads that day's figures
 * directly. After that, a reactive subscription reloads the figures whenever a different non-null
 * day is selected. ReloadStats opens a fresh connection from the factory for each load, runs every
 * repository query for the chosen date and turns each distribution into pie slices through
 * BuildPieSeries. Any failure during a load resets all counts and series to zero or empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PantryDeskApp.Helpers;
using ReactiveUI;
using SkiaSharp;

namespace PantryDeskApp.ViewModels.Reports;

/// <summary>
/// Every public property raises change notifications through ReactiveUI, and only the view model
/// itself writes the statistic properties.
/// </summary>
public sealed class PantryDayStatisticsViewModel : ViewModelBase
{
    /// <summary>
    /// Called once per load; each connection it returns is disposed by the `using` in the method
    /// that opened it.
    /// </summary>
    private readonly Func<SqliteConnection> _connectionFactory;
    private PantryDayOption? _selectedPantryDay;
    private bool _isLoading;
    private int _uniqueHouseholdsServed;
    private int _totalPeople;
    private int _returningHouseholds;
    private int _newHouseholds;
    /// <summary>
    /// The series arrays start empty, so the charts draw nothing until the first load succeeds.
    /// </summary>
    private ISeries[] _cityDistributionSeries = [];
    private ISeries[] _ageGroupDistributionSeries = [];
    private ISeries[] _raceDistributionSeries = [];
    private ISeries[] _veteranStatusSeries = [];
    private ISeries[] _disabilityStatusSeries = [];
    /// <summary>
    /// These placeholders hold only until activation, when DealEmptyChartMessages overwrites all
    /// five.
    /// </summary>
    private string _cityDistributionEmptyMessage = "No data to display yet.";
    private string _ageGroupDistributionEmptyMessage = "No data to display yet.";
    private string _raceDistributionEmptyMessage = "No data to display yet.";
    private string _veteranStatusEmptyMessage = "No data to display yet.";
    private string _disabilityStatusEmptyMessage = "No data to display yet.";

    public PantryDayStatisticsViewModel(Func<SqliteConnection>? connectionFactory = null)
    {
        // If no factory is passed, the shared DatabaseManager connection is used; passing a
        // factory lets a caller supply a different database.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;
        AvailablePantryDays = [];

        this.WhenActivated(disposables =>
        {
            DealEmptyChartMessages();
            // The day list is loaded and its first day selected before the subscription below
            // exists, so that first selection reaches ReloadStats only through the direct call
            // inside LoadPantryDaysOnActivation.
            LoadPantryDaysOnActivation();

            // Skip(1) drops the value WhenAnyValue emits at once on subscribing, which was already
            // loaded. Null selections are ignored rather than clearing the stats. Throttle keeps
            // only the last of several changes made within 50 ms. ObserveOn brings the reload back
            // to the UI thread, because Throttle emits on a timer thread.
            disposables.Add(this
                .WhenAnyValue(x => x.SelectedPantryDay)
                .Skip(1)
                .Where(day => day is not null)
                .Throttle(TimeSpan.FromMilliseconds(50))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => ReloadStats()));
        });
    }

    public ObservableCollection<PantryDayOption> AvailablePantryDays { get; }

    public PantryDayOption? SelectedPantryDay
    {
        get => _selectedPantryDay;
        set => this.RaiseAndSetIfChanged(ref _selectedPantryDay, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public int UniqueHouseholdsServed
    {
        get => _uniqueHouseholdsServed;
        private set
        {
            this.RaiseAndSetIfChanged(ref _uniqueHouseholdsServed, value);
            // HasChartData has no backing field, so the view is told to re-read it on every
            // assignment, even when the value is unchanged.
            this.RaisePropertyChanged(nameof(HasChartData));
        }
    }

    /// <summary>
    /// The charts count as having data only when at least one household was served; people or
    /// member counts alone do not matter here.
    /// </summary>
    public bool HasChartData => UniqueHouseholdsServed > 0;
    public int TotalPeople
    {
        get => _totalPeople;
        private set => this.RaiseAndSetIfChanged(ref _totalPeople, value);
    }

    public int ReturningHouseholds
    {
        get => _returningHouseholds;
        private set => this.RaiseAndSetIfChanged(ref _returningHouseholds, value);
    }

    public int NewHouseholds
    {
        get => _newHouseholds;
        private set => this.RaiseAndSetIfChanged(ref _newHouseholds, value);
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

    public string CityDistributionEmptyMessage
    {
        get => _cityDistributionEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _cityDistributionEmptyMessage, value);
    }

    public string AgeGroupDistributionEmptyMessage
    {
        get => _ageGroupDistributionEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _ageGroupDistributionEmptyMessage, value);
    }

    public string RaceDistributionEmptyMessage
    {
        get => _raceDistributionEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _raceDistributionEmptyMessage, value);
    }

    public string VeteranStatusEmptyMessage
    {
        get => _veteranStatusEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _veteranStatusEmptyMessage, value);
    }

    public string DisabilityStatusEmptyMessage
    {
        get => _disabilityStatusEmptyMessage;
        private set => this.RaiseAndSetIfChanged(ref _disabilityStatusEmptyMessage, value);
    }

    private void DealEmptyChartMessages() =>
        ReportChartEmptyMessageMixin.DealDemographicsPieCharts(
            message => CityDistributionEmptyMessage = message,
            message => AgeGroupDistributionEmptyMessage = message,
            message => RaceDistributionEmptyMessage = message,
            message => VeteranStatusEmptyMessage = message,
            message => DisabilityStatusEmptyMessage = message);

    /// <summary>
    /// Rebuilds the picker from scratch on each activation, so repeated activations do not
    /// duplicate entries.
    /// </summary>
    private void LoadPantryDaysOnActivation()
    {
        AvailablePantryDays.Clear();
        PantryDayOption? firstDay = null;

        try
        {
            using var connection = _connectionFactory();

            // The first day the repository returns becomes the default selection, so its ordering
            // decides which day opens first.
            foreach (var day in PantryDayRepository.GetRecentUpToToday(connection, 12))
            {
                var date = DateOnly.FromDateTime(day.PantryDate);
                var option = new PantryDayOption(date, FormatPantryDayDisplay(date));
                AvailablePantryDays.Add(option);
                firstDay ??= option;
            }
        }
        catch
        {
        }

        SelectedPantryDay = firstDay;
        ReloadStats();
    }

    /// <summary>
    /// Renders the full weekday, month name, day and four-digit year, using the current UI culture.
    /// </summary>
    private static string FormatPantryDayDisplay(DateOnly date) =>
        date.ToDateTime(TimeOnly.MinValue).ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// With no selected day, it clears the figures instead of querying. Otherwise it sets IsLoading
    /// around a single synchronous pass over all nine repository queries on one connection.
    /// </summary>
    private void ReloadStats()
    {
        var option = SelectedPantryDay;
        if (option is null)
        {
            ResetStats();
            return;
        }

        IsLoading = true;
        try
        {
            var date = option.Date;
            using var connection = _connectionFactory();

            UniqueHouseholdsServed = HouseholdRepository.GetUniqueHouseholdsServedForPantryDay(connection, date);
            TotalPeople = HouseholdRepository.GetTotalPeopleServedForPantryDay(connection, date);
            ReturningHouseholds = ServiceEventRepository.GetReturningHouseholdsForPantryDay(connection, date);
            NewHouseholds = ServiceEventRepository.GetNewHouseholdsForPantryDay(connection, date);

            var cityDistribution = HouseholdRepository.GetCityDistributionForPantryDay(connection, date);
            var ageGroupDistribution = HouseholdMemberRepository.GetAgeGroupDistributionForPantryDay(connection, date);
            var raceDistribution = HouseholdMemberRepository.GetRaceDistributionForPantryDay(connection, date);
            var veteranDistribution = HouseholdMemberRepository.GetVeteranStatusDistributionForPantryDay(connection, date);
            var disabilityDistribution = HouseholdMemberRepository.GetDisabilityStatusDistributionForPantryDay(connection, date);

            // City names pass through AddressHelper.ToDisplayTitleCase before they become slice
            // labels; the other labels are used as the repositories return them.
            CityDistributionSeries = BuildPieSeries(cityDistribution.Select(c => (AddressHelper.ToDisplayTitleCase(c.City), (double)c.Count)));
            AgeGroupDistributionSeries = BuildPieSeries(ageGroupDistribution.Select(a => (a.Band, (double)a.Count)));
            RaceDistributionSeries = BuildPieSeries(raceDistribution.Select(r => (r.Race, (double)r.Count)));
            VeteranStatusSeries = BuildPieSeries(veteranDistribution.Select(v => (v.Status, (double)v.Count)));
            DisabilityStatusSeries = BuildPieSeries(disabilityDistribution.Select(d => (d.Status, (double)d.Count)));
        }
        catch
        {
            // A failure in any query discards the partial results, so the counts and charts never
            // mix old and new days.
            ResetStats();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only the figures and series are cleared; the empty-chart messages and the day list are left
    /// as they are.
    /// </summary>
    private void ResetStats()
    {
        UniqueHouseholdsServed = 0;
        TotalPeople = 0;
        ReturningHouseholds = 0;
        NewHouseholds = 0;
        CityDistributionSeries = [];
        AgeGroupDistributionSeries = [];
        RaceDistributionSeries = [];
        VeteranStatusSeries = [];
        DisabilityStatusSeries = [];
    }

    /// <summary>
    /// Slices with a value of zero or less are dropped before percentages are worked out. For
    /// example, (A,3), (B,1), (C,0) gives two series with a total of 4, and A's tooltip reads "3
    /// (75%)" while B's reads "1 (25%)". With no positive slices, the result is an empty array.
    /// </summary>
    private static ISeries[] BuildPieSeries(IEnumerable<(string Label, double Value)> slices)
    {
        var list = slices.Where(s => s.Value > 0).ToList();
        if (list.Count == 0)
            return [];

        var total = list.Sum(s => s.Value);
        var series = new ISeries[list.Count];

        for (var index = 0; index < list.Count; index++)
        {
            var (label, value) = list[index];
            // Colours are taken from the palette by position and wrap around, so a list longer
            // than the palette repeats colours from the start.
            var color = ChartColors.Colors[index % ChartColors.Colors.Length];
            var percent = total > 0 ? 100.0 * value / total : 0;

            // Each slice is its own single-value series, so the chart legend shows one entry per
            // label. The tooltip uses the value and rounded percent captured for this slice, and
            // data labels on the slices are turned off.
            series[index] = new PieSeries<double>
            {
                Values = [value],
                Name = label,
                Fill = new SolidColorPaint(color),
                Stroke = new SolidColorPaint(new SKColor(251, 245, 233)) { StrokeThickness = 1 },
                DataLabelsPaint = null,
                ToolTipLabelFormatter = _ => $"{value:N0} ({percent:0}%)"
            };
        }

        return series;
    }
}
