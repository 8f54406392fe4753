/*
 * Carries address-validation results: a match with city, state, zip and optional coordinates, plus
 * a separate latitude/longitude pair.
 */
namespace PantryDeskCore.Services;

/// <summary>
/// Represents the validated response from the US Census Geocoder.
/// </summary>
public sealed record CensusValidationResult(
    bool HasMatch,
    string MatchedAddress,
    string City,
    string State,
    string Zip,
    double? Longitude,
    double? Latitude
)
{
    public string? GetStandardizedStreetSegment()
    {
        if (string.IsNullOrWhiteSpace(MatchedAddress)) return null;

        int commaIndex = MatchedAddress.IndexOf(',');
        // Takes the text before the first comma, e.g. "12 Oak St, Town" yields "12 Oak St"; with
        // no comma the whole address is kept.
        string street = commaIndex >= 0 ? MatchedAddress.Substring(0, commaIndex) : MatchedAddress;
        if (!string.IsNullOrWhiteSpace(street)) return street.Trim();

        return null;
    }
}

public sealed record GeocodeCoordinates(double Latitude, double Longitude);
