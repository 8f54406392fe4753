using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// Date cell of the household service history: the event's date and time.
/// </summary>
public sealed class ServiceEventDateDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ServiceEvent serviceEvent ? ServiceEventDisplayHelper.FormatEventDateAndTime(serviceEvent) : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
