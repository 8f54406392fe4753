using System.Globalization;
using System.Text.RegularExpressions;

namespace PantryDeskCore.Helpers;

/// <summary>
/// Tells code input from name input. Codes are the ones CodeCounter issues: "H" or "M" followed by
/// the counter number padded to five digits (H00042, M00017). A household code may be followed by
/// a member code, separated by a space, dash, slash or nothing ("H00042-M00017").
/// </summary>
public static class SearchInputParser
{
    private static readonly Regex CodePattern = new(
        @"^(?:H(?<household>\d+)(?:[\s\-/]*M(?<member>\d+))?|M(?<memberOnly>\d+))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public sealed class ParseResult
    {
        public string? HouseholdCode { get; set; }
        public string? MemberCode { get; set; }

        /// <summary>
        /// True when the input is in code form; such input is never used as a name search.
        /// </summary>
        public bool IsCodeSearch { get; set; }
    }

    /// <summary>
    /// Null or blank input, and anything not in code form, gives a result with IsCodeSearch false.
    /// Codes come back upper-case and padded to at least five digits, so "h42" finds H00042.
    /// </summary>
    public static ParseResult Parse(string? input)
    {
        var result = new ParseResult();
        var trimmed = input?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return result;
        }

        var match = CodePattern.Match(trimmed);
        if (!match.Success)
        {
            return result;
        }

        if (match.Groups["household"].Success)
        {
            result.HouseholdCode = FormatCode('H', match.Groups["household"].Value);
        }

        if (match.Groups["member"].Success)
        {
            result.MemberCode = FormatCode('M', match.Groups["member"].Value);
        }
        else if (match.Groups["memberOnly"].Success)
        {
            result.MemberCode = FormatCode('M', match.Groups["memberOnly"].Value);
        }

        result.IsCodeSearch = true;
        return result;
    }

    /// <summary>
    /// Same padding as CodeCounter: at least five digits, wider numbers keep all their digits.
    /// </summary>
    private static string FormatCode(char prefix, string digits)
    {
        var trimmedDigits = digits.TrimStart('0');
        return prefix + trimmedDigits.PadLeft(5, '0');
    }
}
