namespace PantryDeskCore.Models;

/// <summary>
/// How many times cards were printed for a household, and how many cards in total.
/// </summary>
public sealed class IdCardPrintHistorySummary
{
    public int PrintCount { get; set; }
    public int TotalCards { get; set; }
}
