/*
 * Maps the bound ScanFeedbackType to a panel fill looked up in application resources under the
 * current theme variant. It pairs with ScanFeedbackForegroundConverter, which gives cream text on
 * the fern and rooster fills and soil text otherwise.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Converters;

/// <summary>
/// Fill of the deck-scan feedback panel: Success → FernBrush, Warning → WheatBrush,
/// Error → RoosterBrush, Idle → none.
/// </summary>
public sealed class ScanFeedbackBackgroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, Idle and any value that is not a ScanFeedbackType reach the default arm, which
        // returns Transparent with no resource lookup.
        return value switch
        {
            ScanFeedbackType.Success => ResourceBrushes.Get("FernBrush"),
            ScanFeedbackType.Warning => ResourceBrushes.Get("WheatBrush"),
            ScanFeedbackType.Error => ResourceBrushes.Get("RoosterBrush"),
            _ => Brushes.Transparent,
        };
    }

    /// <summary>
    /// Throws, so the binding has to stay one-way.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
