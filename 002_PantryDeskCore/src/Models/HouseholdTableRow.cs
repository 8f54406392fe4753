/*
 * Carries one households-table row as ready-made display strings, plus the ids and flags a caller
 * needs to act on the row.
 */
namespace PantryDeskCore.Models;

/// <summary>
/// One display row of the households table, with its texts already formatted.
/// </summary>
public sealed class HouseholdTableRow
{
    public int HouseholdId { get; set; }
    /// <summary>
    /// Null when no member is to be preselected.
    /// </summary>
    public int? PreselectedMemberId { get; set; }
    public string PrimaryName { get; set; } = string.Empty;
    public string MembersText { get; set; } = string.Empty;
    public string SizeText { get; set; } = string.Empty;
    public string AgesText { get; set; } = string.Empty;
    public string LastServiceText { get; set; } = string.Empty;
    public string EligibilityText { get; set; } = string.Empty;
    /// <summary>
    /// Kept apart from EligibilityText, so whoever fills the row must set both for them to agree.
    /// </summary>
    public bool IsEligible { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string CityZip { get; set; } = string.Empty;
}
