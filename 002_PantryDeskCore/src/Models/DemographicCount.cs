namespace PantryDeskCore.Models;

/// <summary>
/// One slice of a demographic breakdown: a label and how many fall under it.
/// </summary>
public sealed class DemographicCount
{
    public string Label { get; set; } = string.Empty;
    public int Count { get; set; }
}
