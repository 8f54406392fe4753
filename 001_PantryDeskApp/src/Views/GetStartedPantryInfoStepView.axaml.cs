/*
 * Code-behind for an Avalonia user control whose base class is typed to
 * GetStartedPantryInfoStepViewModel.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;

namespace PantryDeskApp.Views
{
    public partial class GetStartedPantryInfoStepView : ActivatableUserControl<ViewModels.GetStartedPantryInfoStepViewModel>
    {
        public GetStartedPantryInfoStepView()
        {
            // Builds the control's content from its paired XAML markup.
            InitializeComponent();
        }
    }
}
