using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// Note card border: check-in alerts stand out in Rooster until they expire; other notes get the soft border.
/// </summary>
public sealed class HouseholdNoteBorderBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is HouseholdNote { ShowOnCheckIn: true, IsExpired: false }
            ? ResourceBrushes.Get("RoosterBrush")
            : ResourceBrushes.Get("SoilBorder20Brush");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
