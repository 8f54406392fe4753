using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Converters;

/// <summary>
/// Colour of a backup status bar: Green → FernBrush, Yellow → WheatBrush, Red → RoosterBrush,
/// Unsynced (local changes not yet backed up) → SoilMutedBrush.
/// </summary>
public sealed class BackupIndicatorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            BackupIndicatorColor.Green => ResourceBrushes.Get("FernBrush"),
            BackupIndicatorColor.Yellow => ResourceBrushes.Get("WheatBrush"),
            BackupIndicatorColor.Red => ResourceBrushes.Get("RoosterBrush"),
            BackupIndicatorColor.Unsynced => ResourceBrushes.Get("SoilMutedBrush"),
            _ => ResourceBrushes.Get("SoilMutedBrush"),
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
