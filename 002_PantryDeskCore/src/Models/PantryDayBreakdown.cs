namespace PantryDeskCore.Models;

/// <summary>
/// Completed services on one pantry day.
/// </summary>
public sealed class PantryDayBreakdown
{
    public DateTime PantryDate { get; set; }
    public int CompletedServices { get; set; }
}
