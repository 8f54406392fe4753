using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// Note card opacity: expired notes are dimmed.
/// </summary>
public sealed class HouseholdNoteOpacityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is HouseholdNote { IsExpired: true } ? 0.5 : 1.0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
