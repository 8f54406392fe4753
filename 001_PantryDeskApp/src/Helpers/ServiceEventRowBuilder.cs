using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PantryDeskApp.Models;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskApp.Helpers;

/// <summary>
/// Turns service events into Service History grid rows. The member column names the member the
/// event was scheduled for, followed by the household when that member is not its primary, and
/// otherwise the household's primary member (the same rule as the household profile's history).
/// </summary>
public static class ServiceEventRowBuilder
{
    public static List<ServiceEventRow> Build(IReadOnlyList<ServiceEvent> events)
    {
        if (events.Count == 0)
        {
            return new List<ServiceEventRow>();
        }

        List<HouseholdMember> members;
        using (var connection = DatabaseManager.GetConnection())
        {
            members = HouseholdMemberRepository.GetAll(connection);
        }

        var membersById = members.ToDictionary(m => m.Id);
        // GetAll lists each household's primary member first.
        var primaryNameByHousehold = members
            .GroupBy(m => m.HouseholdId)
            .ToDictionary(g => g.Key, g => (g.FirstOrDefault(m => m.IsPrimary) ?? g.First()).FullName);

        return events
            .Select(evt => new ServiceEventRow
            {
                ServiceEventId = evt.Id,
                HouseholdId = evt.HouseholdId,
                EventDate = evt.EventDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                EventTime = evt.EventTime.ToString("HH:mm", CultureInfo.InvariantCulture),
                MemberName = FormatMemberName(evt, membersById, primaryNameByHousehold),
                EventType = ServiceEventDisplayHelper.FormatEventTypeForDisplay(evt.EventType),
                VisitType = evt.VisitType ?? string.Empty,
                Status = ServiceEventDisplayHelper.FormatStatusForDisplay(evt.EventStatus),
                Notes = evt.Notes
            })
            .ToList();
    }

    private static string FormatMemberName(
        ServiceEvent evt,
        IReadOnlyDictionary<int, HouseholdMember> membersById,
        IReadOnlyDictionary<int, string> primaryNameByHousehold)
    {
        var primaryName = primaryNameByHousehold.TryGetValue(evt.HouseholdId, out var name)
            ? name
            : string.Empty;

        if (evt.ScheduledForMemberId is not { } memberId
            || !membersById.TryGetValue(memberId, out var member))
        {
            return primaryName;
        }

        return member.IsPrimary
            ? member.FullName
            : $"{member.FullName} • {primaryName} Household";
    }
}
