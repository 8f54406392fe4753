using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskApp.ViewModels.Admin;
using PantryDeskCore.Models;
using PantryDeskCore.Services;

namespace PantryDeskApp.Converters;

/// <summary>
/// Text for one column of the pantry schedules grid. The parameter names the column: Day, Months
/// or Occurrences.
/// </summary>
public sealed class PantryScheduleFieldConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not PantrySchedule schedule)
        {
            return string.Empty;
        }

        return (parameter as string) switch
        {
            "Day" => AdminPantrySettingsViewModel.FormatDayOfWeek(schedule),
            "Months" => PantryScheduleFormatting.FormatActiveMonths(schedule),
            "Occurrences" => AdminPantrySettingsViewModel.FormatOccurrences(schedule),
            _ => string.Empty,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
