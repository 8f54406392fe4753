#nullable disable
using Avalonia.Controls;
using Avalonia.Interactivity;
using PantryDeskApp.ViewModels.Help;

namespace PantryDeskApp.Views.Help;

/// <summary>
/// 'Coming Soon' page for Help menu items that don't yet have content.
/// Reads its title from the bound view model.
/// </summary>
public partial class HelpPlaceholderView : ActivatableUserControl<HelpPlaceholderViewModel>
{
    public HelpPlaceholderView()
    {
        // Loads the AXAML layout, whose Title binding is compiled against
        // HelpPlaceholderViewModel.
        InitializeComponent();
    }
}
