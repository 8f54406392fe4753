/*
 * Turns a search box entry into display rows for the household table. The input is parsed first
 * and routed to one of three lookups: exact household or member code, all households for a blank
 * term, or member name search. Alongside the household list it builds a map from household id to a
 * member the table should preselect. Each household is then expanded into a row using further
 * queries for service history, eligibility and members.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Builds <see cref="HouseholdTableRow"/> lists for the household table.
/// </summary>
public static class HouseholdTableSearchService
{
    /// <summary>
    /// Returns household table rows for the current search.
    /// </summary>
    public static List<HouseholdTableRow> GetRows(SqliteConnection connection, string? searchTerm)
    {
        var parse = SearchInputParser.Parse(searchTerm);
        List<Household> households;
        // Keyed by household id, this map holds at most one member per household: the one the
        // search hit on.
        var preselectMemberIds = new Dictionary<int, int>();
        if (parse.IsCodeSearch)
        {
            households = new List<Household>();
            // With both codes present, the household is shown even when the member code matches
            // none of its members; the match only decides the preselection.
            if (parse.HouseholdCode != null && parse.MemberCode != null)
            {
                var h = HouseholdRepository.GetByHouseholdCode(connection, parse.HouseholdCode);
                if (h != null)
                {
                    var member = h.Members?.FirstOrDefault(m => string.Equals(m.MemberCode, parse.MemberCode, StringComparison.OrdinalIgnoreCase));
                    if (member != null)
                        preselectMemberIds[h.Id] = member.Id;
                    households.Add(h);
                }
            }
            else if (parse.HouseholdCode != null)
            {
                var h = HouseholdRepository.GetByHouseholdCode(connection, parse.HouseholdCode);
                if (h != null) households.Add(h);
            }
            else if (parse.MemberCode != null)
            {
                var (h, member) = HouseholdRepository.GetHouseholdByMemberCode(connection, parse.MemberCode);
                if (h != null)
                {
                    households.Add(h);
                    if (member != null) preselectMemberIds[h.Id] = member.Id;
                }
            }
        }
        else if (string.IsNullOrWhiteSpace(searchTerm))
        {
            // A blank term that isn't a code search lists every household.
            households = HouseholdRepository.GetAll(connection);
        }
        else
        {
            var memberResults = HouseholdMemberRepository.SearchMembersByName(connection, searchTerm);
            var seenHouseholdIds = new HashSet<int>();
            households = new List<Household>();
            foreach (var r in memberResults)
            {
                // Name results can name the same household several times. Only its first hit adds
                // the household and decides the preselection.
                if (!seenHouseholdIds.Add(r.Household.Id)) continue;
                var household = HouseholdRepository.GetById(connection, r.Household.Id);
                if (household == null) continue;
                households.Add(household);
                // A hit on the primary member preselects nothing, since the row already leads with
                // that name.
                if (!r.Member.IsPrimary)
                    preselectMemberIds[household.Id] = r.Member.Id;
            }
        }

        var rows = new List<HouseholdTableRow>(households.Count);
        // Today's date is read once so that every row's eligibility and age groups use the same
        // day.
        var today = DateTime.Today;
        foreach (var h in households)
        {
            var lastService = ServiceEventRepository.GetLastCompletedByHouseholdId(connection, h.Id);
            var lastServiceText = ServiceEventDisplayHelper.FormatLastService(lastService);
            var isEligible = EligibilityService.IsEligibleThisMonth(connection, h.Id, today);
            var eligibilityText = EligibilityService.GetEligibilityDisplayText(isEligible);
            var cityZipDisplay = AddressHelper.FormatCityZipForDisplay(h.City, h.Zip);
            var members = HouseholdMemberRepository.GetByHouseholdId(connection, h.Id);
            var primaryMember = members.FirstOrDefault(m => m.IsPrimary);
            // Falls back to the stored PrimaryName when no member is flagged primary.
            var primaryName = primaryMember?.FullName ?? h.PrimaryName;
            // Lists every non-primary member, ordered by last name and then first name. SizeText
            // below still counts all members, including the primary.
            var nonPrimary = members.Where(m => !m.IsPrimary).OrderBy(m => m.LastName).ThenBy(m => m.FirstName).Select(m => m.FullName).ToList();
            var membersText = string.Join(", ", nonPrimary);
            var sizeText = members.Count.ToString();
            var infantCount    = members.Count(m => AgeGroupHelper.GetAgeGroup(m.Birthday, today) == "Infant");
            var childCount     = members.Count(m => AgeGroupHelper.GetAgeGroup(m.Birthday, today) == "Child");
            var adultCount     = members.Count(m => AgeGroupHelper.GetAgeGroup(m.Birthday, today) == "Adult");
            var seniorCount    = members.Count(m => AgeGroupHelper.GetAgeGroup(m.Birthday, today) == "Senior");
            // For example, one infant, two children, two adults and no seniors gives
            // "1I/2C/2A/0S". A member whose age group is none of these four strings is counted
            // only in SizeText.
            var agesText = $"{infantCount}I/{childCount}C/{adultCount}A/{seniorCount}S";
            // Null when the search gave no reason to preselect a member in this household.
            int? preId = preselectMemberIds.TryGetValue(h.Id, out var mid) ? mid : null;
            rows.Add(new HouseholdTableRow
            {
                PrimaryName = primaryName,
                MembersText = membersText,
                SizeText = sizeText,
                AgesText = agesText,
                LastServiceText = lastServiceText,
                EligibilityText = eligibilityText,
                IsEligible = isEligible,
                StatusText = h.IsActive ? "Active" : "Inactive",
                IsActive = h.IsActive,
                CityZip = cityZipDisplay,
                HouseholdId = h.Id,
                PreselectedMemberId = preId
            });
        }

        return rows;
    }
}
