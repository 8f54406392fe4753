/*
 * Code-behind for an appointments grid that keeps the grid's row selection and the view model's
 * selected appointment in step. Selection changes, context requests, menu opening, button clicks
 * and double-taps all go through a shared selection helper. Each call passes callbacks that select
 * a row by its Id or clear the selection in the view model, plus a getter for the current
 * selection.
 */
using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.Helpers;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.Views;

public partial class AppointmentsView : ActivatableUserControl<AppointmentsViewModel>
{
    public AppointmentsView()
    {
        InitializeComponent();
    }

    private void AppointmentsGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        DataGridSelectionHelper.HandleSelectionChanged(
            e,
            AppointmentsGrid,
            SelectAppointmentRow,
            ClearAppointmentSelection,
            () => ViewModel?.SelectedAppointment);
    }

    private void AppointmentsGrid_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // A right-click selects the row under the pointer, if any, before the context menu
        // appears.
        _ = DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            AppointmentsGrid,
            SelectAppointmentRow,
            () => ViewModel?.SelectedAppointment,
            out _);
    }

    private void AppointmentsContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        SyncAppointmentSelectionFromGrid();
    }

    private void AppointmentsGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // If the tap source resolves to no row, fall back to the grid's current selection so the
        // command acts on what the grid shows.
        if (!DataGridSelectionHelper.TrySelectFromSource(
                e.Source,
                AppointmentsGrid,
                SelectAppointmentRow,
                () => ViewModel?.SelectedAppointment,
                out _))
        {
            SyncAppointmentSelectionFromGrid();
        }

        // Subscribing runs the command, and the empty error handler keeps a failure from being
        // rethrown here.
        ViewModel?.CompleteCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    private void SelectionActionButton_Click(object? sender, RoutedEventArgs e)
    {
        SyncAppointmentSelectionFromGrid();
    }

    private void SyncAppointmentSelectionFromGrid()
    {
        DataGridSelectionHelper.SyncFromGrid(
            AppointmentsGrid,
            SelectAppointmentRow,
            ClearAppointmentSelection,
            () => ViewModel?.SelectedAppointment);
    }

    private void SelectAppointmentRow(AppointmentRow row) => ViewModel?.SelectAppointment(row.Id);

    private void ClearAppointmentSelection() => ViewModel?.ClearAppointmentSelection();
}
