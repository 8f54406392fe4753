namespace PantryDeskCore.Models;

/// <summary>
/// Distinct households with a completed service in a date range, for one city.
/// </summary>
public sealed class CityStats
{
    /// <summary>
    /// The city as stored; households without one are grouped as "Other".
    /// </summary>
    public string City { get; set; } = string.Empty;
    public int HouseholdsServed { get; set; }
}
