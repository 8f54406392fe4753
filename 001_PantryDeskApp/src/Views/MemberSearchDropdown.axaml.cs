using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Models;

namespace PantryDeskApp.Views;

public partial class MemberSearchDropdown : ActivatableUserControl<MemberSearchDropdownViewModel>
{
    /// <summary>
    /// Code-behind only loads the XAML; all behaviour lives in the markup and its bound view model.
    /// The handlers below only pass the search box's focus, Enter and row clicks to that view model.
    /// </summary>
    public MemberSearchDropdown()
    {
        InitializeComponent();

        // The view model comes from the markup and lives as long as this control.
        ViewModel?.SelectionResolved.Subscribe(result => SelectionResolved?.Invoke(this, result));
    }

    /// <summary>
    /// Raised when the user picks a member (a row click, or Enter with exactly one match).
    /// </summary>
    public event EventHandler<MemberSearchResult>? SelectionResolved;

    public void FocusSearch() => SearchBox.Focus();

    private void SearchBox_GotFocus(object? sender, RoutedEventArgs e) => ViewModel?.NotifySearchFocused();

    private void SearchBox_LostFocus(object? sender, RoutedEventArgs e) => ViewModel?.NotifySearchBlurred();

    private async void SearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || ViewModel is null)
        {
            return;
        }

        e.Handled = true;
        await ViewModel.HandleSearchEnterAsync().ConfigureAwait(true);
    }

    private void ResultButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: MemberSearchDropdownRow row })
        {
            ViewModel?.ResolveSelection(row);
        }
    }
}
