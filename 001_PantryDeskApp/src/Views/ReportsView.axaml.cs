/*
 * Code-behind for the reports screen, typed to ReportsViewModel through its base class.
 */
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class ReportsView : ActivatableUserControl<ReportsViewModel>
{
    public ReportsView()
    {
        // Loads the paired markup, building this control's child elements.
        InitializeComponent();
    }
}
