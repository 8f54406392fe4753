/*
 * Code-behind for the check-in screen that keeps the member search grid's selection in step with
 * the view model through DataGridSelectionHelper. The helper receives callbacks that select a row
 * by its member id, clear the selection and read the current SelectedMember. Each time the data
 * context changes, the view resubscribes to EventSaveCompleted so the search box regains focus on
 * the main thread. Double-tapping a row selects it and then runs CreateEventCommand, and pressing
 * Enter in the search box hands off to the view model.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.Helpers;
using PantryDeskApp.ViewModels;
using ReactiveUI;

namespace PantryDeskApp.Views;

public partial class CheckInView : ActivatableUserControl<CheckInViewModel>
{
    /// <summary>
    /// Kept so the subscription to the previous view model can be disposed before a new one is
    /// made.
    /// </summary>
    private IDisposable? _eventSaveCompletedSubscription;

    public CheckInView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Disposing first stops a replaced view model from still moving focus; with no view model
        // the field ends up null.
        _eventSaveCompletedSubscription?.Dispose();
        _eventSaveCompletedSubscription = ViewModel?.EventSaveCompleted
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => MemberSearchBox?.Focus());
    }

    private void MemberSearchGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => DataGridSelectionHelper.HandleSelectionChanged(
            e,
            MemberSearchGrid,
            SelectMemberSearchRow,
            ClearMemberSearchSelection,
            () => ViewModel?.SelectedMember);

    private void MemberSearchGrid_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        _ = DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            MemberSearchGrid,
            SelectMemberSearchRow,
            () => ViewModel?.SelectedMember,
            out _);
    }

    private void MemberSearchContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
        => SyncMemberSearchSelectionFromGrid();

    private void MemberSearchGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // If the tapped element does not resolve to a row, whatever the grid already has selected
        // is used instead.
        if (!DataGridSelectionHelper.TrySelectFromSource(
                e.Source,
                MemberSearchGrid,
                SelectMemberSearchRow,
                () => ViewModel?.SelectedMember,
                out _))
        {
            SyncMemberSearchSelectionFromGrid();
        }

        if (ViewModel == null)
        {
            return;
        }

        // The empty error handler absorbs command failures, so they do not surface from this
        // subscription.
        ViewModel.CreateEventCommand.Execute().Subscribe(
            static _ => { },
            static _ => { });
    }

    /// <summary>
    /// Pushes the grid's current selection to the view model on click.
    /// </summary>
    private void CreateEventButton_Click(object? sender, RoutedEventArgs e) =>
        SyncMemberSearchSelectionFromGrid();

    private void OpenProfileButton_Click(object? sender, RoutedEventArgs e) =>
        SyncMemberSearchSelectionFromGrid();

    private async void SearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || ViewModel == null)
        {
            return;
        }

        // Marking Enter handled stops it from reaching other handlers.
        e.Handled = true;

        await ViewModel.HandleSearchEnterAsync();
    }

    private void SyncMemberSearchSelectionFromGrid()
        => DataGridSelectionHelper.SyncFromGrid(
            MemberSearchGrid,
            SelectMemberSearchRow,
            ClearMemberSearchSelection,
            () => ViewModel?.SelectedMember);

    /// <summary>
    /// Rows are matched to view model members by the id of the row's source member.
    /// </summary>
    private void SelectMemberSearchRow(MemberSearchGridRow row)
        => ViewModel?.SelectMember(row.Source.Member.Id);

    private void ClearMemberSearchSelection()
        => ViewModel?.ClearMemberSelection();
}
