namespace PantryDeskApp.Views;

/// <summary>
/// Navigation hub for the help category. Four tab buttons; clicking one runs the view model's
/// navigation command with the section name, and the selected section is shown below.
/// </summary>
public partial class HelpView : ActivatableUserControl<PantryDeskApp.ViewModels.HelpViewModel>
{
    public HelpView()
    {
        // Loads the AXAML tab bar and content area; without it nothing renders.
        InitializeComponent();
    }
}
