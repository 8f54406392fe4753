using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PantryDeskApp.Converters;

/// <summary>
/// A note title as one list line: line breaks and runs of white space become single spaces.
/// </summary>
public sealed class WhatsNewNoteListLineConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string text)
        {
            return string.Empty;
        }

        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
