namespace PantryDeskCore.Models;

/// <summary>
/// Completed services in one calendar month.
/// </summary>
public sealed class MonthlyVisitsTrend
{
    /// <summary>
    /// The month as "yyyy-MM".
    /// </summary>
    public string Month { get; set; } = string.Empty;
    public int Count { get; set; }
}
