/*
 * Records a self-serve visit when a household or member code is scanned. ProcessScanAsync trims
 * and parses the barcode and resolves it to a household, and possibly a member, through
 * LookupHousehold. It refuses a second self-serve event for that household on the same date, and
 * otherwise stores a completed "Deck Only" ServiceEvent. Each outcome, including database
 * exceptions, comes back as a DeckScanResult instead of being thrown. The work runs synchronously
 * on one connection, and the returned task is already completed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

public sealed class DeckScanService
{
    private readonly Func<SqliteConnection> _connectionFactory;

    public DeckScanService()
        : this(null)
    {
    }

    public DeckScanService(Func<SqliteConnection>? connectionFactory)
    {
        // A null factory, including the one passed by the parameterless constructor, falls back to
        // DatabaseManager.GetConnection.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;
    }

    public Task<DeckScanResult> ProcessScanAsync(string rawBarcode, DateOnly scanDate)
    {
        // A null barcode becomes empty and is rejected the same way as a blank one.
        var barcode = rawBarcode?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(barcode))
        {
            return Task.FromResult(DeckScanResult.InvalidBarcode());
        }

        var parseResult = SearchInputParser.Parse(barcode);
        // Only code-shaped input is accepted, so plain text is reported as an invalid barcode, not
        // searched by name.
        if (!parseResult.IsCodeSearch)
        {
            return Task.FromResult(DeckScanResult.InvalidBarcode());
        }

        // Any exception from opening the connection, the lookups or the insert is caught below and
        // returned through DeckScanResult.Error with its message.
        try
        {
            using var connection = _connectionFactory();
            var (household, memberId) = LookupHousehold(connection, parseResult);
            if (household == null)
            {
                return Task.FromResult(DeckScanResult.HouseholdNotFound());
            }

            // The scan date at midnight is both the key for the duplicate check and the stored
            // EventDate, while EventTime takes the local clock time of the scan.
            var servedDate = scanDate.ToDateTime(TimeOnly.MinValue);
            if (ServiceEventRepository.HasSelfServeForHouseholdOnDate(connection, household.Id, servedDate))
            {
                return Task.FromResult(DeckScanResult.DuplicateToday(household.PrimaryName));
            }

            var primaryMember = household.Members?.FirstOrDefault(m => m.IsPrimary);
            // A matched member code wins. Otherwise the event goes to the primary member, and it
            // stays null if no member is flagged primary or Members is null.
            var scheduledForMemberId = memberId ?? primaryMember?.Id;

            var evt = new ServiceEvent
            {
                HouseholdId = household.Id,
                EventType = "SelfServe",
                EventStatus = "Completed",
                EventDate = servedDate,
                EventTime = TimeOnly.FromDateTime(DateTime.Now),
                VisitType = "Deck Only",
                ScheduledForMemberId = scheduledForMemberId,
                CreatedAt = DateTime.UtcNow
            };

            var createdEvent = ServiceEventRepository.Create(connection, evt);
            return Task.FromResult(DeckScanResult.Success(createdEvent));
        }
        catch (Exception ex)
        {
            return Task.FromResult(DeckScanResult.Error(ex.Message));
        }
    }

    /// <summary>
    /// Chooses the lookup by which codes were parsed. With both codes, the household code finds the
    /// household and the member code only picks a member inside it. So a member code from another
    /// household still returns the household, with a null member id. With only one code, that code
    /// drives the lookup, and with neither, nothing is found.
    /// </summary>
    private static (Household? Household, int? MemberId) LookupHousehold(SqliteConnection connection, SearchInputParser.ParseResult parseResult)
    {
        if (parseResult.HouseholdCode != null && parseResult.MemberCode != null)
        {
            var household = HouseholdRepository.GetByHouseholdCode(connection, parseResult.HouseholdCode);
            if (household == null)
            {
                return (null, null);
            }

            var matchedMember = household.Members?.FirstOrDefault(m =>
                string.Equals(m.MemberCode, parseResult.MemberCode, StringComparison.OrdinalIgnoreCase));
            return (household, matchedMember?.Id);
        }

        if (parseResult.HouseholdCode != null)
        {
            return (HouseholdRepository.GetByHouseholdCode(connection, parseResult.HouseholdCode), null);
        }

        if (parseResult.MemberCode != null)
        {
            var (household, member) = HouseholdRepository.GetHouseholdByMemberCode(connection, parseResult.MemberCode);
            return (household, member?.Id);
        }

        return (null, null);
    }
}
