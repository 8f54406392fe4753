/*
 * Partial code-behind that builds this view from its XAML markup, typed to
 * AdminDataBackupViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PantryDeskApp.ViewModels;
using PantryDeskApp.ViewModels.Admin;
using ReactiveUI;
using System.Reactive.Disposables;

namespace PantryDeskApp.Views.Admin;

public partial class AdminDataBackupView : ActivatableUserControl<AdminDataBackupViewModel>
{
    public AdminDataBackupView()
    {
        // Creates the XAML-declared controls; without this call the view stays empty.
        AvaloniaXamlLoader.Load(this);
    }
}
