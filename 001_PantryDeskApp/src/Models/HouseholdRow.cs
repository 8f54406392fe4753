using System.Collections.Generic;

namespace PantryDeskApp.Models;

/// <summary>
/// One row of the Households tab grid. AllMemberNames holds every member's name so the search box
/// can match any member, not just the primary.
/// </summary>
public sealed class HouseholdRow
{
    public int HouseholdId { get; init; }
    public string PrimaryName { get; init; } = string.Empty;
    public string MembersDisplay { get; init; } = string.Empty;
    public int Size { get; init; }
    public string LastServiceDisplay { get; init; } = string.Empty;
    public bool IsEligible { get; init; }
    public bool IsActive { get; init; }
    public string CityZip { get; init; } = string.Empty;
    public List<string> AllMemberNames { get; init; } = new();
}
