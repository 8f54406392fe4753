/*
 * Maps 1-based month numbers to 0-based list indices and back, clamping both ways: month 13 gives
 * index 11, index -1 gives month 1, and a non-int gives 0 or 1.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PantryDeskApp.ViewModels.Reports;

public sealed class MonthIndexConverter : IValueConverter
{
    public static readonly MonthIndexConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is int month)
        {
            return Math.Clamp(month - 1, 0, 11);
        }

        return 0;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is int index)
        {
            return Math.Clamp(index + 1, 1, 12);
        }

        return 1;
    }
}
