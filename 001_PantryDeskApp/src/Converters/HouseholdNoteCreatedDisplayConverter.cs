using System;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// "Added MMM d, yyyy h:mm tt" for when a note was created (the time itself or the whole note),
/// in local time; empty when unknown.
/// </summary>
public sealed class HouseholdNoteCreatedDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        DateTime? created = value switch
        {
            HouseholdNote note => note.CreatedAt,
            DateTime dt => dt,
            DateTimeOffset dto => dto.LocalDateTime,
            _ => null,
        };

        if (created is not { } time)
        {
            return string.Empty;
        }

        if (time.Kind == DateTimeKind.Utc)
        {
            time = time.ToLocalTime();
        }

        return $"Added {time.ToString("MMM d, yyyy h:mm tt", culture)}";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
