using PantryDeskCore.Models;

namespace PantryDeskCore.Helpers;

public static class MemberDisplayHelper
{
    /// <summary>
    /// The primary member shows as the full name alone; any other member is labelled with the
    /// primary's household, e.g. "Ann Lee • Bob Lee Household".
    /// </summary>
    public static string GetDropdownDisplay(HouseholdMember member, string primaryName)
    {
        if (member.IsPrimary || string.IsNullOrWhiteSpace(primaryName))
        {
            return member.FullName;
        }

        return $"{member.FullName} • {primaryName.Trim()} Household";
    }
}
