/*
 * Avalonia user control typed to GetStartedWizardViewModel through its generic base.
 */
using Avalonia.Controls;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class GetStartedWizardView : ActivatableUserControl<GetStartedWizardViewModel>
{
    /// <summary>
    /// InitializeComponent loads this control's XAML markup.
    /// </summary>
    public GetStartedWizardView() => InitializeComponent();
}
