namespace PantryDeskApp.Models;

/// <summary>
/// One row of the Service History grid, with every value already formatted for display.
/// EventDate (yyyy-MM-dd) and EventTime (HH:mm) sort correctly as text.
/// </summary>
public sealed class ServiceEventRow
{
    public int ServiceEventId { get; init; }
    public int HouseholdId { get; init; }
    public string EventDate { get; init; } = string.Empty;
    public string EventTime { get; init; } = string.Empty;
    public string MemberName { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public string VisitType { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? Notes { get; init; }
}
