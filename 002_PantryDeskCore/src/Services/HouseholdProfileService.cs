/*
 * Loads, saves and exports a household's profile against SQLite. Each call opens a fresh
 * connection from the injected factory and disposes it before returning. Every method does its
 * work synchronously and returns an already completed Task. SaveAsync writes the household row,
 * then reconciles the stored member list with the edited one. The ID card exports render a PDF to
 * a throwaway temp file and return its bytes.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

public sealed class HouseholdProfileService
{
    /// <summary>
    /// Number of copies per household used by the single-argument GenerateIdCardsPdfAsync overload.
    /// </summary>
    public const int DefaultIdCardCount = 2;

    private readonly Func<SqliteConnection> _connectionFactory;

    public HouseholdProfileService() : this(null) { }

    public HouseholdProfileService(Func<SqliteConnection>? connectionFactory)
    {
        // A null factory falls back to DatabaseManager.GetConnection, so the parameterless
        // constructor uses the application database while callers such as tests can supply their
        // own connections.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;
    }

    public Task<HouseholdProfileData?> LoadAsync(int householdId)
    {
        using var conn = _connectionFactory();
        var household = HouseholdRepository.GetById(conn, householdId);
        // An unknown household id yields null instead of throwing, whereas GenerateIdCardsPdfAsync
        // treats the same case as an error.
        if (household == null)
            return Task.FromResult<HouseholdProfileData?>(null);

        var serviceHistory = ServiceEventRepository.GetByHouseholdId(conn, householdId);
        return Task.FromResult<HouseholdProfileData?>(new HouseholdProfileData(household, household.Members, serviceHistory));
    }

    public Task SaveAsync(HouseholdProfileData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var h = data.Household;
        if (h.Members.Count == 0)
            throw new InvalidOperationException("At least one household member is required.");

        // When several members are flagged primary, the first in list order wins, and its name is
        // copied to PrimaryName before the household row is written.
        var primary = h.Members.FirstOrDefault(m => m.IsPrimary)
            ?? throw new InvalidOperationException("One member must be set as primary contact.");
        h.PrimaryName = primary.FullName;

        using var conn = _connectionFactory();
        HouseholdRepository.Update(conn, h);

        var current = HouseholdMemberRepository.GetByHouseholdId(conn, h.Id);
        // Members with Id 0 or below are new and are left out of this set. Any stored member whose
        // id is missing from it was removed in the form. For example, stored ids 5, 6 and 7 with
        // form ids 5, 7 and a new member means 6 is deleted.
        var currentFormIds = new HashSet<int>(h.Members.Where(m => m.Id > 0).Select(m => m.Id));
        var idsToDelete = current.Select(m => m.Id).Where(id => !currentFormIds.Contains(id)).ToList();
        if (idsToDelete.Count > 0)
        {
            // Scheduled service events tied to the removed members are cleared before the member
            // rows themselves are deleted.
            ServiceEventRepository.ClearScheduledForMemberIds(conn, idsToDelete);
            foreach (var memberId in idsToDelete)
                HouseholdMemberRepository.Delete(conn, memberId);
        }

        foreach (var member in h.Members)
        {
            member.HouseholdId = h.Id;
            // Existing members are updated and new ones created, and either way their race list is
            // rewritten. For a new member, SetRaces reads the Id that Create leaves on the object.
            if (member.Id > 0)
            {
                HouseholdMemberRepository.Update(conn, member);
                MemberRaceRepository.SetRaces(conn, member.Id, member.Races, null);
            }
            else
            {
                HouseholdMemberRepository.Create(conn, member);
                MemberRaceRepository.SetRaces(conn, member.Id, member.Races, null);
            }
        }

        // Both suggestion caches are refreshed so city and name lookups reflect the values just
        // saved.
        CitySuggestionService.RefreshCache();
        NameSuggestionService.RefreshCache();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ServiceEvent>> GetServiceHistoryAsync(
        int householdId,
        DateOnly? from,
        DateOnly? to)
    {
        using var conn = _connectionFactory();
        var all = ServiceEventRepository.GetByHouseholdId(conn, householdId);

        if (from == null && to == null)
            return Task.FromResult<IReadOnlyList<ServiceEvent>>(all);

        // Both bounds become midnight DateTimes and are compared by date only, so each end is
        // inclusive; an evening event on the "to" day is kept. Either bound may be null to leave
        // that side open.
        DateTime? fromDt = from is { } f ? f.ToDateTime(TimeOnly.MinValue) : null;
        DateTime? toDt = to is { } t ? t.ToDateTime(TimeOnly.MinValue) : null;

        var filtered = all
            .Where(e =>
            {
                var d = e.EventDate.Date;
                if (fromDt is { } fd && d < fd.Date) return false;
                if (toDt is { } td && d > td.Date) return false;
                return true;
            })
            .ToList();
        return Task.FromResult<IReadOnlyList<ServiceEvent>>(filtered);
    }

    public Task<byte[]> GenerateIdCardsPdfAsync(int householdId) =>
        GenerateIdCardsPdfAsync(householdId, DefaultIdCardCount);

    public Task<byte[]> GenerateIdCardsPdfAsync(int householdId, int cardCount)
    {
        // The code and layout are read inside a short using block, so the connection is closed
        // before the PDF is rendered.
        string code;
        IdCardLayoutContext layoutContext;
        using (var conn = _connectionFactory())
        {
            var household = HouseholdRepository.GetById(conn, householdId);
            if (household == null)
                throw new InvalidOperationException($"Household {householdId} not found.");
            if (string.IsNullOrEmpty(household.HouseholdCode))
                throw new InvalidOperationException("Household code is not available.");

            code = household.HouseholdCode!;
            layoutContext = IdCardLayoutContext.Load(conn);
        }

        // The GUID in the file name keeps concurrent exports from sharing a file. The file only
        // exists to be read back as bytes.
        var path = Path.Combine(Path.GetTempPath(), $"IdCards_{Guid.NewGuid():N}.pdf");

        try
        {
            ReportService.GenerateIdCardsPdf(path, code, cardCount, null, layoutContext);
            var bytes = File.ReadAllBytes(path);
            return Task.FromResult(bytes);
        }
        finally
        {
            // Cleanup failures are swallowed so they never replace the returned bytes or an
            // exception thrown during rendering.
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { /* ignore cleanup */ }
        }
    }

    public Task<byte[]> GenerateBulkIdCardsPdfAsync(int startId, int endId, int cardsPerHousehold)
    {
        // Numbers are turned into codes in the same format as stored household codes. Nothing here
        // checks that those households exist.
        var start = FormatHouseholdCode(startId);
        var end = FormatHouseholdCode(endId);

        IdCardLayoutContext layoutContext;
        using (var conn = _connectionFactory())
        {
            layoutContext = IdCardLayoutContext.Load(conn);
        }

        var path = Path.Combine(Path.GetTempPath(), $"IdCards_{Guid.NewGuid():N}.pdf");

        try
        {
            ReportService.GenerateBulkIdCardsPdf(path, start, end, cardsPerHousehold, null, layoutContext);
            var bytes = File.ReadAllBytes(path);
            return Task.FromResult(bytes);
        }
        finally
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { /* ignore cleanup */ }
        }
    }

    /// <summary>
    /// Zero-pads to at least five digits: 42 becomes "H00042", while 123456 stays "H123456".
    /// </summary>
    private static string FormatHouseholdCode(int householdNum)
        => $"H{householdNum:D5}";
}
