namespace PantryDeskCore.Models;

/// <summary>
/// One member found by a search, with the household it belongs to.
/// </summary>
public sealed class MemberSearchResult
{
    public HouseholdMember Member { get; set; } = new();
    public Household Household { get; set; } = new();
    public string PrimaryName { get; set; } = string.Empty;
}
