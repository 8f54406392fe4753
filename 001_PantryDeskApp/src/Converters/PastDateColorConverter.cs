/*
 * Picks a text brush by comparing a bound date or time with the local clock when the value
 * converts, and looks the brush up through ResourceBrushes, so a missing palette key yields
 * Transparent. The result does not change as time passes unless the binding re-runs.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PantryDeskApp.Converters;

/// <summary>
/// Text brush for a scheduled time: red (RoosterBrush) once it has passed, else SoilBrush.
/// </summary>
public sealed class PastDateColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // DateOnly is compared with today's date, so today's date is not past: at 09:00, today
        // 08:00 as a DateTime is past, but today as a DateOnly is not. Null and other types count
        // as not past.
        var isPast = value switch
        {
            DateTime dt => dt < DateTime.Now,
            DateTimeOffset dto => dto < DateTimeOffset.Now,
            DateOnly d => d < DateOnly.FromDateTime(DateTime.Today),
            _ => false,
        };

        return ResourceBrushes.Get(isPast ? "RoosterBrush" : "SoilBrush");
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
