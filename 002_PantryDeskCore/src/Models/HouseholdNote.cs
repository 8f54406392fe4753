namespace PantryDeskCore.Models;

/// <summary>
/// A note on a household (household_notes table), optionally shown at check-in until it expires.
/// </summary>
public sealed class HouseholdNote
{
    public int Id { get; set; }
    public int HouseholdId { get; set; }
    public string Content { get; set; } = string.Empty;
    public bool ShowOnCheckIn { get; set; }
    public DateOnly? ExpirationDate { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// True from the expiration date on (local calendar day), matching the check-in alert query,
    /// which keeps only notes whose expiration_date is after today.
    /// </summary>
    public bool IsExpired =>
        ExpirationDate.HasValue && ExpirationDate.Value <= DateOnly.FromDateTime(DateTime.Today);
}
