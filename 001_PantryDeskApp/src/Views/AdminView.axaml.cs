/*
 * Code-behind for the admin screen, a user control typed to AdminViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views
{
    public partial class AdminView : ActivatableUserControl<AdminViewModel>
    {
        public AdminView()
        {
            // Builds the controls declared in the matching AXAML markup.
            InitializeComponent();
        }
    }
}
