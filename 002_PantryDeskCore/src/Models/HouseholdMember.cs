namespace PantryDeskCore.Models;

/// <summary>
/// A person in a household (household_members table), with races from member_races.
/// </summary>
public sealed class HouseholdMember
{
    public int Id { get; set; }
    public int HouseholdId { get; set; }
    public string MemberCode { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime Birthday { get; set; }
    public bool IsPrimary { get; set; }
    public string? VeteranStatus { get; set; }
    public string? DisabledStatus { get; set; }
    public IReadOnlyList<string> Races { get; set; } = Array.Empty<string>();

    /// <summary>
    /// First and last name separated by a space, e.g. "Ada Lovelace".
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
}
