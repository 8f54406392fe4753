using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PantryDeskApp.Converters;

/// <summary>
/// Sort arrow for a column header. Values: the sorted column's key, whether the sort is ascending,
/// and this header's column key. Empty text when the grid is sorted by another column.
/// </summary>
public sealed class SortIndicatorConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count < 3
            || values[0] is not string sortColumn
            || values[1] is not bool ascending
            || values[2] is not string column
            || !string.Equals(sortColumn, column, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        return ascending ? "▲" : "▼";
    }
}
