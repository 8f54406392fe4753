/*
 * Keeps the service-history grid's selected row and the view model's selected event in step. Grid
 * events pass through DataGridSelectionHelper, with SelectEventRow and ClearEventSelection as
 * callbacks and a getter for the view model's current SelectedEvent. The context menu and buttons
 * resync from the grid when used, and a double-tap also runs the edit command.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Reactive.Linq;
using PantryDeskApp.Helpers;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Models;

namespace PantryDeskApp.Views;

public partial class ServiceHistoryView : ActivatableUserControl<ServiceHistoryViewModel>
{
    public ServiceHistoryView()
    {
        InitializeComponent();
    }

    private void ServiceHistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DataGridSelectionHelper.HandleSelectionChanged<ServiceEventRow>(
            e,
            ServiceHistoryGrid,
            SelectEventRow,
            ClearEventSelection,
            () => ViewModel?.SelectedEvent);
    }

    private void ServiceHistoryGrid_ContextRequested(object sender, ContextRequestedEventArgs e)
    {
        // Looks for a row from the right-click source; the result and out value are ignored.
        DataGridSelectionHelper.TrySelectFromSource<ServiceEventRow>(
            e.Source,
            ServiceHistoryGrid,
            SelectEventRow,
            () => ViewModel?.SelectedEvent,
            out _);
    }

    private void ServiceHistoryContextMenu_Opening(object sender, CancelEventArgs e)
    {
        SyncEventSelectionFromGrid();
    }

    private void ServiceHistoryGrid_DoubleTapped(object sender, TappedEventArgs e)
    {
        // When no row is found from the tapped element, the grid's own selection is used instead.
        if (!DataGridSelectionHelper.TrySelectFromSource<ServiceEventRow>(
                e.Source,
                ServiceHistoryGrid,
                SelectEventRow,
                () => ViewModel?.SelectedEvent,
                out _))
        {
            SyncEventSelectionFromGrid();
        }

        var viewModel = ViewModel;
        // With no view model there is no command to run.
        if (viewModel == null)
        {
            return;
        }

        // Subscribing starts the command, and the empty error handler swallows any failure.
        viewModel.EditEventCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    private void EditEventButton_Click(object sender, RoutedEventArgs e)
    {
        SyncEventSelectionFromGrid();
    }

    private void OpenProfileButton_Click(object sender, RoutedEventArgs e)
    {
        SyncEventSelectionFromGrid();
    }

    private void SyncEventSelectionFromGrid()
    {
        DataGridSelectionHelper.SyncFromGrid<ServiceEventRow>(
            ServiceHistoryGrid,
            SelectEventRow,
            ClearEventSelection,
            () => ViewModel?.SelectedEvent);
    }

    private void SelectEventRow(ServiceEventRow row)
    {
        // Selection goes by the row's ServiceEventId, not by the row object.
        ViewModel?.SelectEvent(row.ServiceEventId);
    }

    private void ClearEventSelection()
    {
        ViewModel?.ClearEventSelection();
    }
}
