using System.Text.RegularExpressions;

namespace PantryDeskCore.Helpers;

/// <summary>
/// Checks and cleans the household contact fields. The street address and zip are required; a
/// blank state is allowed because it defaults to WA; a blank email is allowed.
/// </summary>
public static class HouseholdValidationHelper
{
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);
    private static readonly Regex ZipPattern = new(@"^\d{5}(-?\d{4})?$", RegexOptions.CultureInvariant);
    private static readonly Regex StatePattern = new(@"^[A-Za-z]{2}$", RegexOptions.CultureInvariant);
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

    public static (bool IsValid, string? ErrorMessage) ValidateAddress(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? (false, "Street address is required.")
            : (true, null);

    /// <summary>
    /// Accepts five digits or ZIP+4 ("98596", "98596-1234", "985961234").
    /// </summary>
    public static (bool IsValid, string? ErrorMessage) ValidateZip(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (false, "ZIP code is required.");
        }

        return ZipPattern.IsMatch(value.Trim())
            ? (true, null)
            : (false, "ZIP code must be 5 digits (or ZIP+4).");
    }

    public static (bool IsValid, string? ErrorMessage) ValidateState(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (true, null);
        }

        return StatePattern.IsMatch(value.Trim())
            ? (true, null)
            : (false, "State must be a 2-letter abbreviation, e.g. WA.");
    }

    public static (bool IsValid, string? ErrorMessage) ValidateEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (true, null);
        }

        return EmailPattern.IsMatch(value.Trim())
            ? (true, null)
            : (false, "Email looks invalid.");
    }

    /// <summary>
    /// Trimmed with inner whitespace collapsed; blank gives null.
    /// </summary>
    public static string? NormalizeAddress(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : Whitespace.Replace(value.Trim(), " ");

    /// <summary>
    /// Trimmed and lower-case; blank gives null.
    /// </summary>
    public static string? NormalizeEmail(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();

    public static string NormalizeState(string? value) =>
        (value ?? string.Empty).Trim().ToUpperInvariant();
}
