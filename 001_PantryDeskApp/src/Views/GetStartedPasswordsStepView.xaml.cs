/*
 * Avalonia user control typed to GetStartedPasswordsStepViewModel, with its layout defined in
 * XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class GetStartedPasswordsStepView : ActivatableUserControl<GetStartedPasswordsStepViewModel>
{
    public GetStartedPasswordsStepView()
    {
        // Loads the paired XAML markup, so named controls exist only after this call.
        InitializeComponent();
    }
}
