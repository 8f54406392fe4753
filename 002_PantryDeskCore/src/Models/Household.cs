namespace PantryDeskCore.Models;

/// <summary>
/// A household row from the households table, with its members when loaded by id or code.
/// </summary>
public sealed class Household
{
    public int Id { get; set; }
    public string HouseholdCode { get; set; } = string.Empty;
    public string PrimaryName { get; set; } = string.Empty;
    public string? Address1 { get; set; }
    public string? Unit { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Zip { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public int ChildrenCount { get; set; }
    public int AdultsCount { get; set; }
    public int SeniorsCount { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Filled only by the lookups that load members; empty otherwise.
    /// </summary>
    public List<HouseholdMember> Members { get; set; } = new();
}
