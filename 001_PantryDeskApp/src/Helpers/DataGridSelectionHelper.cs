using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace PantryDeskApp.Helpers;

/// <summary>
/// Keeps a DataGrid's selected row and its view model's selection in step. The view model is told
/// only when the row actually differs from what it already holds, so a selection pushed back
/// from the view model through the SelectedItem binding does not loop.
/// </summary>
public static class DataGridSelectionHelper
{
    /// <summary>
    /// SelectionChanged handler: passes the grid's new selection (or its clearing) to the view model.
    /// </summary>
    public static void HandleSelectionChanged<TRow>(
        SelectionChangedEventArgs e,
        DataGrid grid,
        Action<TRow> select,
        Action clear,
        Func<TRow?> getSelected)
        where TRow : class
    {
        SyncFromGrid(grid, select, clear, getSelected);
    }

    /// <summary>
    /// Pushes the grid's current selection to the view model, e.g. before a button or context menu
    /// acts on it.
    /// </summary>
    public static void SyncFromGrid<TRow>(
        DataGrid grid,
        Action<TRow> select,
        Action clear,
        Func<TRow?> getSelected)
        where TRow : class
    {
        if (grid.SelectedItem is TRow row)
        {
            if (!ReferenceEquals(getSelected(), row))
            {
                select(row);
            }

            return;
        }

        if (getSelected() is not null)
        {
            clear();
        }
    }

    /// <summary>
    /// Selects the row under a pointer event's source (right-click, double-click). Returns false
    /// when the source is not inside a row of type <typeparamref name="TRow"/>, e.g. a header or
    /// the empty area below the rows.
    /// </summary>
    public static bool TrySelectFromSource<TRow>(
        object? source,
        DataGrid grid,
        Action<TRow> select,
        Func<TRow?> getSelected,
        out TRow? row)
        where TRow : class
    {
        row = (source as Visual)?.FindAncestorOfType<DataGridRow>(includeSelf: true)?.DataContext as TRow;
        if (row is null)
        {
            return false;
        }

        if (!ReferenceEquals(grid.SelectedItem, row))
        {
            grid.SelectedItem = row;
        }

        if (!ReferenceEquals(getSelected(), row))
        {
            select(row);
        }

        return true;
    }
}
