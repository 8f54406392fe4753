using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Converters;

/// <summary>
/// Text colour on the deck-scan feedback panel: CreamBrush on the green and red fills, SoilBrush
/// on the wheat fill and when idle.
/// </summary>
public sealed class ScanFeedbackForegroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            ScanFeedbackType.Success or ScanFeedbackType.Error => ResourceBrushes.Get("CreamBrush"),
            _ => ResourceBrushes.Get("SoilBrush"),
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
