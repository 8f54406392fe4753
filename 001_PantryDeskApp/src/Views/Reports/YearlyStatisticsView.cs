#nullable disable
using Avalonia.Controls;
using Avalonia.Interactivity;
using PantryDeskApp.ViewModels.Reports;

namespace PantryDeskApp.Views.Reports;

public partial class YearlyStatisticsView : ActivatableUserControl<YearlyStatisticsViewModel>
{
}
