using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// Birthday cell of the members grid.
/// </summary>
public sealed class MemberBirthdayDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is HouseholdMember member ? member.Birthday.ToString("MM/dd/yyyy", culture) : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
