/*
 * Looks up one household member from a parsed code search and pairs it with its household and a
 * primary contact name. Which branch runs depends on which codes the parser filled in, and the
 * household-plus-member case takes precedence. Each branch fills PrimaryName from a different
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services
{
    /// <summary>
    /// Service for searching individual household members (not household aggregates).
    /// </summary>
    public static class MemberSearchService
    {
        /// <summary>
        /// Search members by household code and/or member code.
        /// Returns up to 1 result (code searches are exact-match lookups).
        /// </summary>
        public static List<MemberSearchResult> SearchByCode(SqliteConnection connection, SearchInputParser.ParseResult parseResult)
        {
            // The list stays empty when neither code is present or nothing matches, so callers get
            // an empty list rather than null.
            var results = new List<MemberSearchResult>();
            
            if (parseResult.HouseholdCode != null && parseResult.MemberCode != null)
            {
                // Both household and member code
                var household = HouseholdRepository.GetByHouseholdCode(connection, parseResult.HouseholdCode);
                if (household != null)
                {
                    // Member codes match regardless of case. If the code isn't in this household
                    // there is no result, unlike the household table search, which still lists the
                    // household.
                    var member = household.Members?.FirstOrDefault(m => 
                        string.Equals(m.MemberCode, parseResult.MemberCode, StringComparison.OrdinalIgnoreCase));
                    if (member != null)
                    {
                        // PrimaryName prefers the stored PrimaryName, then the primary member's
                        // name, then an empty string.
                        results.Add(new MemberSearchResult
                        {
                            Member = member,
                            Household = household,
                            PrimaryName = household.PrimaryName ?? household.Members?.FirstOrDefault(m => m.IsPrimary)?.FullName ?? string.Empty
                        });
                    }
                }
            }
            else if (parseResult.HouseholdCode != null)
            {
                // Household code only - get the primary member
                var household = HouseholdRepository.GetByHouseholdCode(connection, parseResult.HouseholdCode);
                if (household != null)
                {
                    // A household with no member flagged primary yields no result.
                    var primaryMember = household.Members?.FirstOrDefault(m => m.IsPrimary);
                    if (primaryMember != null)
                    {
                        results.Add(new MemberSearchResult
                        {
                            Member = primaryMember,
                            Household = household,
                            PrimaryName = primaryMember.FullName
                        });
                    }
                }
            }
            else if (parseResult.MemberCode != null)
            {
                // Member code only
                var (household, member) = HouseholdRepository.GetHouseholdByMemberCode(connection, parseResult.MemberCode);
                // Both parts of the tuple must be present; a household found without a member
                // gives nothing.
                if (household != null && member != null)
                {
                    // Here only the stored PrimaryName is used, with no fallback to the members.
                    results.Add(new MemberSearchResult
                    {
                        Member = member,
                        Household = household,
                        PrimaryName = household.PrimaryName ?? string.Empty
                    });
                }
            }
            
            return results;
        }
    }
}
