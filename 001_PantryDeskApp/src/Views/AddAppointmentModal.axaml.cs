using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Models;
using ReactiveUI.Avalonia;

namespace PantryDeskApp.Views;

public partial class AddAppointmentModal : ActivatableUserControl<AddAppointmentModalViewModel>
{
    // Fixed-size wrapper: report the size offered to us rather than the
    // size the content would like to have.
    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
    {
        // The base call still measures the children; only their desired size is discarded.
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    public AddAppointmentModal()
    {
        InitializeComponent();

        // SelectionResolved fires from MemberSearchDropdown when the user
        // picks a member. We forward straight into the view model's
        // OnMemberResolvedAsync.
        MemberSearch.SelectionResolved += OnMemberSearchResolved;

        // Focus the search field once the modal has loaded.
        Loaded += (_, _) => MemberSearch.FocusSearch();
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Once the modal leaves the visual tree, later picks no longer reach the view model.
        MemberSearch.SelectionResolved -= OnMemberSearchResolved;
    }

    private async void OnMemberSearchResolved(object? sender, MemberSearchResult result)
    {
        // A pick that resolves before a view model is bound is dropped, not queued.
        if (ViewModel is null) return;
        await ViewModel.OnMemberResolvedAsync(result).ConfigureAwait(true);
    }
}
