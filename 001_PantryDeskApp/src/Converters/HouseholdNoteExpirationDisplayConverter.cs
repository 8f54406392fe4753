using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// "Expires MMM d, yyyy" for a note's expiration date (the date itself or the whole note); empty
/// when there is none.
/// </summary>
public sealed class HouseholdNoteExpirationDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        DateOnly? date = value switch
        {
            HouseholdNote note => note.ExpirationDate,
            DateOnly d => d,
            DateTime dt => DateOnly.FromDateTime(dt),
            DateTimeOffset dto => DateOnly.FromDateTime(dto.LocalDateTime),
            _ => null,
        };

        return date is { } expires
            ? $"Expires {expires.ToString("MMM d, yyyy", culture)}"
            : string.Empty;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
