/*
 * Pairs a city with its ZIP code, rendering as the city alone.
 */
namespace PantryDeskCore.Services;

public record CityZipSuggestion(string City, string Zip)
{
    /// <summary>
    /// Entries sharing a city render identically despite different ZIPs.
    /// </summary>
    public override string ToString() => City;
}
