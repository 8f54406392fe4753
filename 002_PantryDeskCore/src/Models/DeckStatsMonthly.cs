namespace PantryDeskCore.Models;

/// <summary>
/// Per-page averages of the deck tally sheets for one month (deck_stats_monthly table).
/// </summary>
public sealed class DeckStatsMonthly
{
    public int Year { get; set; }
    public int Month { get; set; }
    public double HouseholdTotalAvg { get; set; }
    public double InfantAvg { get; set; }
    public double ChildAvg { get; set; }
    public double AdultAvg { get; set; }
    public double SeniorAvg { get; set; }
    public int? PageCount { get; set; }
}
