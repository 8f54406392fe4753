/*
 * Keeps the view model's selected household in step with the households grid. Selection changes,
 * right-click requests, context menu opening, double taps and button clicks all go through
 * DataGridSelectionHelper. Each call hands the helper the grid, callbacks that select a row or
 * clear the selection, and a getter for the view model's current household. A double tap also runs
 * the profile command.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using PantryDeskApp.Helpers;
using PantryDeskApp.Models;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class HouseholdsView : ActivatableUserControl<HouseholdsViewModel>
{
    public HouseholdsView()
    {
        InitializeComponent();
    }

    private void HouseholdsGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Both callbacks are passed, so the view model can either follow the new row or drop its
        // selection.
        DataGridSelectionHelper.HandleSelectionChanged(
            e,
            HouseholdsGrid,
            SelectHouseholdRow,
            ClearHouseholdSelection,
            () => ViewModel?.SelectedHousehold);
    }

    private void HouseholdsGrid_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            HouseholdsGrid,
            SelectHouseholdRow,
            () => ViewModel?.SelectedHousehold,
            out _);
    }

    private void HouseholdsContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        SyncHouseholdSelectionFromGrid();
    }

    private void HouseholdsGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // The tapped element's row is tried first; the grid's own selection is synced only when
        // that fails.
        if (!DataGridSelectionHelper.TrySelectFromSource(
                e.Source,
                HouseholdsGrid,
                SelectHouseholdRow,
                () => ViewModel?.SelectedHousehold,
                out _))
        {
            SyncHouseholdSelectionFromGrid();
        }

        // Subscribing is what runs the command; the empty handlers discard its result and any
        // error.
        ViewModel?.OpenProfileCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    private void OpenProfileButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This handler only syncs the grid's selection into the view model; nothing else starts
        // here.
        SyncHouseholdSelectionFromGrid();
    }

    private void CreateEventButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SyncHouseholdSelectionFromGrid();
    }

    private void SyncHouseholdSelectionFromGrid()
    {
        DataGridSelectionHelper.SyncFromGrid(
            HouseholdsGrid,
            SelectHouseholdRow,
            ClearHouseholdSelection,
            () => ViewModel?.SelectedHousehold);
    }

    private void SelectHouseholdRow(HouseholdRow row)
    {
        // The view model is given only the row's HouseholdId, not the row object.
        ViewModel?.SelectHousehold(row.HouseholdId);
    }

    private void ClearHouseholdSelection()
    {
        ViewModel?.ClearHouseholdSelection();
    }
}
