/*
 * Keeps the view model's selected pantry schedule in step with the schedules DataGrid. Each grid
 * event hands DataGridSelectionHelper a callback that selects a row by Id, one that clears
 * selection, and a getter for the view model's current choice. Double-tapping also runs the edit
 * command.
 */
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.Helpers;
using PantryDeskApp.ViewModels.Admin;
using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.Views.Admin;

public partial class AdminPantrySettingsView : ActivatableUserControl<AdminPantrySettingsViewModel>
{
    public AdminPantrySettingsView()
    {
        InitializeComponent();
    }

    private void SchedulesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        DataGridSelectionHelper.HandleSelectionChanged(
            e,
            SchedulesGrid,
            SelectScheduleRow,
            ClearScheduleSelection,
            () => ViewModel?.SelectedSchedule);
    }

    private void SchedulesGrid_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            SchedulesGrid,
            SelectScheduleRow,
            () => ViewModel?.SelectedSchedule,
            out _);
    }

    private void SchedulesGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // If the tapped element does not resolve to a row, fall back to the grid's own selection
        // so editing acts on what is shown.
        if (!DataGridSelectionHelper.TrySelectFromSource(
                e.Source,
                SchedulesGrid,
                SelectScheduleRow,
                () => ViewModel?.SelectedSchedule,
                out _))
        {
            SyncScheduleSelectionFromGrid();
        }

        // Execute returns an observable that does nothing until subscribed; the empty error
        // handler keeps a failed edit from escaping this handler.
        ViewModel?.EditScheduleCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    /// <summary>
    /// These clicks only copy the grid's selection into the view model here.
    /// </summary>
    private void EditScheduleButton_Click(object? sender, RoutedEventArgs e) => SyncScheduleSelectionFromGrid();

    private void RemoveScheduleButton_Click(object? sender, RoutedEventArgs e) => SyncScheduleSelectionFromGrid();

    private void SyncScheduleSelectionFromGrid()
    {
        DataGridSelectionHelper.SyncFromGrid(
            SchedulesGrid,
            SelectScheduleRow,
            ClearScheduleSelection,
            () => ViewModel?.SelectedSchedule);
    }

    /// <summary>
    /// The view model receives the row's Id, not the row object.
    /// </summary>
    private void SelectScheduleRow(PantrySchedule row) => ViewModel?.SelectSchedule(row.Id);

    private void ClearScheduleSelection() => ViewModel?.ClearScheduleSelection();
}
