/*
 * Avalonia view for pantry-day statistics, typed to its view model through ActivatableUserControl.
 */
using Avalonia.Controls;
using PantryDeskApp.ViewModels.Reports;

namespace PantryDeskApp.Views.Reports
{
    public partial class PantryDayStatisticsView : ActivatableUserControl<PantryDayStatisticsViewModel>
    {
        public PantryDayStatisticsView()
        {
            // Loads the paired AXAML markup, building this control's visual tree.
            InitializeComponent();
        }
    }
}
