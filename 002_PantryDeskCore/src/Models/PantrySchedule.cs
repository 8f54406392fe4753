namespace PantryDeskCore.Models;

/// <summary>
/// A recurring pantry-day rule (pantry_schedules table): a weekday, the occurrences of it in the
/// month (1st..5th), the months it applies to, and a time slot label.
/// </summary>
public sealed class PantrySchedule
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DayOfWeek DayOfWeek { get; set; }
    public List<int> ActiveMonths { get; set; } = new();
    public List<int> Occurrences { get; set; } = new();
    public string TimeSlot { get; set; } = string.Empty;

    /// <summary>
    /// The time slot as shown in the schedules grid.
    /// </summary>
    public string TimeSlotDisplay => TimeSlot.Trim();
}
