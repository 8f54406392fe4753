/*
 * Code-behind for the ID card print admin view: the number-to-print box commits its value on focus
 * loss and then mirrors the view model, while the history grid's selection, context requests and
 * delete click all go through DataGridSelectionHelper with shared select and clear callbacks.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.Helpers;
using PantryDeskApp.ViewModels.Admin;

namespace PantryDeskApp.Views.Admin;

public partial class AdminPrintIdCardsView : ActivatableUserControl<AdminPrintIdCardsViewModel>
{
    public AdminPrintIdCardsView()
    {
        InitializeComponent();
    }

    private void NumberToPrintUpDown_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null || sender is not NumericUpDown control)
            return;

        // An empty box commits 0, and other values are clamped to the int range and truncated, so
        // 3.7 commits 3.
        var value = control.Value.HasValue ? (int)System.Math.Clamp(control.Value.Value, int.MinValue, int.MaxValue) : 0;
        ViewModel.CommitNumberToPrint(value);

        // The view model may keep a value other than the one committed, so the box is reset to
        // show it.
        if (control.Value != ViewModel.NumberToPrint)
            control.Value = ViewModel.NumberToPrint;
    }

    private void PrintHistoryGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        DataGridSelectionHelper.HandleSelectionChanged(
            e,
            PrintHistoryGrid,
            SelectHistoryRow,
            ClearHistorySelection,
            () => ViewModel?.SelectedHistoryEntry);

    /// <summary>
    /// Passes the event source so the helper can select the row it came from, and discards the
    /// result flag.
    /// </summary>
    private void PrintHistoryGrid_ContextRequested(object? sender, ContextRequestedEventArgs e) =>
        DataGridSelectionHelper.TrySelectFromSource(
            e.Source,
            PrintHistoryGrid,
            SelectHistoryRow,
            () => ViewModel?.SelectedHistoryEntry,
            out _);

    private void DeleteHistoryEntryButton_Click(object? sender, RoutedEventArgs e) => SyncHistorySelectionFromGrid();

    private void SyncHistorySelectionFromGrid()
    {
        DataGridSelectionHelper.SyncFromGrid(
            PrintHistoryGrid,
            SelectHistoryRow,
            ClearHistorySelection,
            () => ViewModel?.SelectedHistoryEntry);
    }

    /// <summary>
    /// Rows are selected by their SelectionKey, not by object reference.
    /// </summary>
    private void SelectHistoryRow(IdCardPrintHistoryFullViewModel row) =>
        ViewModel?.SelectHistoryEntry(row.SelectionKey);

    private void ClearHistorySelection() => ViewModel?.ClearHistorySelection();
}
