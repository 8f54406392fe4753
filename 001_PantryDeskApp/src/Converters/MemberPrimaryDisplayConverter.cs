using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// Primary cell of the members grid: "Primary" for the household's primary contact.
/// </summary>
public sealed class MemberPrimaryDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is HouseholdMember { IsPrimary: true } ? "Primary" : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
