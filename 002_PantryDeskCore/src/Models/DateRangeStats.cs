namespace PantryDeskCore.Models;

/// <summary>
/// Totals of completed services in a date range.
/// </summary>
public sealed class DateRangeStats
{
    public int UniqueHouseholdsServed { get; set; }

    /// <summary>
    /// Members of the households served, each household counted once.
    /// </summary>
    public int TotalPeople { get; set; }
    public int CompletedServices { get; set; }
    public int PantryDayCompletions { get; set; }
    public int AppointmentCompletions { get; set; }
    public int SelfServeCompletions { get; set; }

    /// <summary>
    /// Households entered by hand from the deck tally sheets for the months in the range.
    /// </summary>
    public int DeckTotal { get; set; }
}
