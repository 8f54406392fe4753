/*
 * Avalonia control typed to AdminSecurityViewModel; its constructor loads the markup layout
 * through InitializeComponent.
 */
using Avalonia.Controls;

namespace PantryDeskApp.Views.Admin;

public partial class AdminSecurityView : ActivatableUserControl<ViewModels.Admin.AdminSecurityViewModel>
{
    public AdminSecurityView()
    {
        InitializeComponent();
    }
}
