using System.Globalization;
using System.Text.RegularExpressions;
using PantryDeskCore.Models;

namespace PantryDeskCore.Helpers;

/// <summary>
/// Address fields are stored upper-case with single spaces (so "vader" and "VADER" compare equal)
/// and shown in title case.
/// </summary>
public static class AddressHelper
{
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Street directions stay upper-case in title-cased text.
    /// </summary>
    private static readonly HashSet<string> UpperCaseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "NE", "NW", "SE", "SW"
    };

    /// <summary>
    /// Normalizes the household's address fields in place before it is written.
    /// </summary>
    public static void ApplyStorageNormalization(Household household)
    {
        household.Address1 = NormalizeFieldForStorage(household.Address1);
        household.Unit = NormalizeFieldForStorage(household.Unit);
        household.City = NormalizeFieldForStorage(household.City);
        household.State = NormalizeStateForStorage(household.State);
        household.Zip = string.IsNullOrWhiteSpace(household.Zip) ? null : household.Zip.Trim();
    }

    /// <summary>
    /// Trimmed, inner whitespace collapsed to one space, upper-case; blank gives null.
    /// </summary>
    public static string? NormalizeFieldForStorage(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return Whitespace.Replace(value.Trim(), " ").ToUpperInvariant();
    }

    /// <summary>
    /// Trimmed and upper-case, e.g. " wa " gives "WA"; blank gives null.
    /// </summary>
    public static string? NormalizeStateForStorage(string? state) =>
        string.IsNullOrWhiteSpace(state) ? null : state.Trim().ToUpperInvariant();

    public static string ToDisplayState(string? state) =>
        string.IsNullOrWhiteSpace(state) ? string.Empty : state.Trim().ToUpperInvariant();

    /// <summary>
    /// "123 MAIN ST NE" gives "123 Main St NE". Blank gives an empty string.
    /// </summary>
    public static string ToDisplayTitleCase(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var collapsed = Whitespace.Replace(value.Trim(), " ");
        var titled = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(collapsed.ToLowerInvariant());
        var words = titled.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            if (UpperCaseWords.Contains(words[i]))
            {
                words[i] = words[i].ToUpperInvariant();
            }
        }

        return string.Join(' ', words);
    }

    /// <summary>
    /// City in title case and the zip separated by a space, e.g. "Winlock 98596"; either part may
    /// be missing.
    /// </summary>
    public static string FormatCityZipForDisplay(string? city, string? zip)
    {
        var cityText = ToDisplayTitleCase(city);
        var zipText = zip?.Trim() ?? string.Empty;
        return $"{cityText} {zipText}".Trim();
    }
}
