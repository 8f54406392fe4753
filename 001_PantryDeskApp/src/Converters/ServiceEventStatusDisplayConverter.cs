using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// Status cell of the household service history: the stored status in its display form.
/// </summary>
public sealed class ServiceEventStatusDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ServiceEventDisplayHelper.FormatStatusForDisplay(value is ServiceEvent serviceEvent ? serviceEvent.EventStatus : value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
