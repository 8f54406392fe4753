/*
 * Hosts three report sub-tabs: pantry day, monthly and yearly. Each sub-tab has its own view
 * model, created once and kept, so switching tabs keeps its state. SwitchSubTabCommand takes a tab
 * name, and ActiveSubTabViewModel supplies the matching view model for display.
 */
using System.Reactive;
using PantryDeskApp.Services;
using PantryDeskApp.ViewModels.Reports;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class ReportsViewModel : ViewModelBase
{
    private string _activeSubTab = "PantryDayStatistics";

    public ReportsViewModel(OverlayModalService modalService)
    {
        PantryDayStatistics = new PantryDayStatisticsViewModel();
        MonthlyStatistics = new MonthlyStatisticsViewModel(modalService);
        YearlyStatistics = new YearlyStatisticsViewModel();

        SwitchSubTabCommand = ReactiveCommand.Create<string>(ExecuteSwitchSubTab);
    }

    public string ActiveSubTab
    {
        get => _activeSubTab;
        // Each Is…Active flag and ActiveSubTabViewModel are computed from ActiveSubTab, so all
        // four are re-raised here. Without this, bound tab highlights and content would not
        // refresh.
        private set
        {
            this.RaiseAndSetIfChanged(ref _activeSubTab, value);
            this.RaisePropertyChanged(nameof(IsPantryDayStatisticsActive));
            this.RaisePropertyChanged(nameof(IsMonthlyStatisticsActive));
            this.RaisePropertyChanged(nameof(IsYearlyStatisticsActive));
            this.RaisePropertyChanged(nameof(ActiveSubTabViewModel));
        }
    }

    public bool IsPantryDayStatisticsActive => ActiveSubTab == "PantryDayStatistics";
    public bool IsMonthlyStatisticsActive => ActiveSubTab == "MonthlyStatistics";
    public bool IsYearlyStatisticsActive => ActiveSubTab == "YearlyStatistics";

    public PantryDayStatisticsViewModel PantryDayStatistics { get; }
    public MonthlyStatisticsViewModel MonthlyStatistics { get; }
    public YearlyStatisticsViewModel YearlyStatistics { get; }

    /// <summary>
    /// Any unrecognised name falls back to the pantry day statistics.
    /// </summary>
    public ViewModelBase ActiveSubTabViewModel =>
        ActiveSubTab switch
        {
            "MonthlyStatistics" => MonthlyStatistics,
            "YearlyStatistics" => YearlyStatistics,
            _ => PantryDayStatistics
        };

    public ReactiveCommand<string, Unit> SwitchSubTabCommand { get; }

    private void ExecuteSwitchSubTab(string tab)
    {
        // Unknown tab names are ignored, and the current tab stays active.
        if (tab is "PantryDayStatistics" or "YearlyStatistics" or "MonthlyStatistics")
        {
            ActiveSubTab = tab;
        }
    }
}
