using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Models;

namespace PantryDeskApp.Converters;

/// <summary>
/// Member column of the household service history: values are the service event and the
/// profile view model, whose FormatServiceHistoryMember gives the text.
/// </summary>
public sealed class ServiceHistoryMemberConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        return values.Count >= 2 && values[0] is ServiceEvent serviceEvent && values[1] is HouseholdProfileViewModel profile
            ? profile.FormatServiceHistoryMember(serviceEvent)
            : string.Empty;
    }
}
