/*
 * Code-behind for the monthly statistics report view, typed to its view model.
 */
using Avalonia.Markup.Xaml;
using PantryDeskApp.ViewModels.Reports;

namespace PantryDeskApp.Views.Reports;

public partial class MonthlyStatisticsView : ActivatableUserControl<MonthlyStatisticsViewModel> {
    /// <summary>
    /// Builds the control's content from its paired XAML markup.
    /// </summary>
    public MonthlyStatisticsView () => AvaloniaXamlLoader.Load (this);
}
