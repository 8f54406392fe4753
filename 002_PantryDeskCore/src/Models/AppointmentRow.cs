namespace PantryDeskCore.Models;

/// <summary>
/// One scheduled appointment in the appointments list.
/// </summary>
public sealed class AppointmentRow
{
    /// <summary>
    /// The service event id.
    /// </summary>
    public int Id { get; set; }
    public int HouseholdId { get; set; }
    public DateTime ScheduledAt { get; set; }
    public string MemberName { get; set; } = string.Empty;
    public string? Notes { get; set; }

    /// <summary>
    /// Date and time as shown in the list, e.g. "Mar 7, 2025 2:30 PM".
    /// </summary>
    public string ScheduledDisplay => ScheduledAt.ToString("MMM d, yyyy h:mm tt");
}
