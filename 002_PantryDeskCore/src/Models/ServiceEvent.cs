/*
 * Mirrors one service_events row, with the date and the time of day held in separate properties.
 */
namespace PantryDeskCore.Models;

/// <summary>
/// A visit or appointment (service_events table).
/// </summary>
public sealed class ServiceEvent
{
    public int Id { get; set; }
    public int HouseholdId { get; set; }
    public string EventType { get; set; } = string.Empty;
    /// <summary>
    /// Eligibility counts and the active-status sync count only "Completed" events.
    /// </summary>
    public string EventStatus { get; set; } = string.Empty;
    public DateTime EventDate { get; set; }
    public TimeOnly EventTime { get; set; }
    public string? OverrideReason { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Null counts toward the monthly limit; only "Deck Only" does not.
    /// </summary>
    public string? VisitType { get; set; }
    public int? ScheduledForMemberId { get; set; }
    public DateTime CreatedAt { get; set; }
}
