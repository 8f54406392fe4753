/*
 * Keeps the members grid and the service history grid in step with the view model's selected
 * member and selected service event. Grid selection changes, context requests, double taps, button
 * clicks and the service history menu opening all go through DataGridSelectionHelper. Each call
 * passes a callback that pushes a row into the view model, one that clears the selection, and a
 * getter for the view model's current selection. A double tap first settles the selection and then
 * runs the matching edit command. Separately, the street and city autocomplete suggestions are
 * hidden when their text boxes lose focus.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.Helpers;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Models;
using ReactiveUI;
using System.ComponentModel;
using TextBox = Avalonia.Controls.TextBox;

namespace PantryDeskApp.Views;

public partial class HouseholdProfileModal : ActivatableUserControl<HouseholdProfileViewModel>{
    public HouseholdProfileModal() => InitializeComponent();

    /// <summary>
    /// Returns the whole available size, not the children's desired size, so the control claims all
    /// the space it is offered. The base call still measures the children.
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize){
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    private void MembersGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e){
        DataGridSelectionHelper.HandleSelectionChanged(
            e,
            MembersGrid,
            SelectMemberRow,
            ClearMemberSelection,
            () => ViewModel?.SelectedMember);
    }

    private void MembersGrid_ContextRequested(object? sender, ContextRequestedEventArgs e){
        DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            MembersGrid,
            SelectMemberRow,
            () => ViewModel?.SelectedMember,
            out _);
    }

    private void MembersGrid_DoubleTapped(object? sender, TappedEventArgs e){
        var handledByRow = DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            MembersGrid,
            SelectMemberRow,
            () => ViewModel?.SelectedMember,
            out _);
        // If the tap source did not resolve to a row, the grid's own selected row is copied into
        // the view model instead, so the edit command below acts on that row.
        if (!handledByRow){
            SyncMemberSelectionFromGrid();
        }

        var vm = ViewModel;
        if (vm is null){
            return;
        }

        // Execute alone does not run a ReactiveUI command; subscribing starts it. The empty error
        // handler absorbs a failure so it is not rethrown from the subscription.
        vm.EditMemberCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    /// <summary>
    /// These click handlers only copy the grid's selected row into the view model; they run no
    /// command themselves.
    /// </summary>
    private void EditMemberButton_Click(object? sender, RoutedEventArgs e){
        SyncMemberSelectionFromGrid();
    }

    private void RemoveMemberButton_Click(object? sender, RoutedEventArgs e){
        SyncMemberSelectionFromGrid();
    }

    private void SetPrimaryButton_Click(object? sender, RoutedEventArgs e){
        SyncMemberSelectionFromGrid();
    }

    private void ServiceHistoryGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e){
        DataGridSelectionHelper.HandleSelectionChanged(
            e,
            ServiceHistoryGrid,
            SelectServiceEventRow,
            ClearServiceEventSelection,
            () => ViewModel?.SelectedServiceEvent);
    }

    private void ServiceHistoryGrid_ContextRequested(object? sender, ContextRequestedEventArgs e){
        DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            ServiceHistoryGrid,
            SelectServiceEventRow,
            () => ViewModel?.SelectedServiceEvent,
            out _);
    }

    /// <summary>
    /// Syncs before the menu shows, so its items act on the row the grid currently has selected.
    /// </summary>
    private void ServiceHistoryContextMenu_Opening(object? sender, CancelEventArgs e){
        SyncServiceEventSelectionFromGrid();
    }

    private void ServiceHistoryGrid_DoubleTapped(object? sender, TappedEventArgs e){
        var handledByRow = DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            ServiceHistoryGrid,
            SelectServiceEventRow,
            () => ViewModel?.SelectedServiceEvent,
            out _);
        if (!handledByRow){
            SyncServiceEventSelectionFromGrid();
        }

        var vm = ViewModel;
        if (vm is null){
            return;
        }

        vm.EditEventCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    private void EditServiceEventButton_Click(object? sender, RoutedEventArgs e){
        SyncServiceEventSelectionFromGrid();
    }

    /// <summary>
    /// Reads the grid's selected row and either selects it in the view model or clears the member
    /// selection, depending on the helper.
    /// </summary>
    private void SyncMemberSelectionFromGrid(){
        DataGridSelectionHelper.SyncFromGrid(
            MembersGrid,
            SelectMemberRow,
            ClearMemberSelection,
            () => ViewModel?.SelectedMember);
    }

    private void SyncServiceEventSelectionFromGrid(){
        DataGridSelectionHelper.SyncFromGrid(
            ServiceHistoryGrid,
            SelectServiceEventRow,
            ClearServiceEventSelection,
            () => ViewModel?.SelectedServiceEvent);
    }

    private void SelectMemberRow(HouseholdMember row){
        ViewModel?.SelectMember(row);
    }

    private void ClearMemberSelection(){
        ViewModel?.ClearMemberSelection();
    }

    private void SelectServiceEventRow(ServiceEvent row){
        // Service events are selected by Id, whereas members are passed to the view model as whole
        // objects.
        ViewModel?.SelectServiceEvent(row.Id);
    }

    private void ClearServiceEventSelection(){
        ViewModel?.ClearServiceEventSelection();
    }

    private void AutocompleteTextBox_LostFocus(object? sender, RoutedEventArgs e){
        if (ViewModel is null)
            return;
        // Only a TextBox whose Tag is a string is handled. Tags other than "Street" and "City" are
        // ignored, and "City" maps to the CityZip field.
        if (sender is TextBox {Tag : string name})
            switch (name){
                case "Street":
                    ViewModel.StreetField.HideSuggestionsOnBlur();
                    break;
                case "City":
                    ViewModel.CityZip.HideSuggestionsOnBlur();
                    break;
            }
    }


}
