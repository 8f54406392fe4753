/*
 * Runs the core services end to end against the fresh SQLite database that the TestDatabase base
 * class creates for each test class. A shared helper registers a two-member household through
 * HouseholdCreationService, and most tests build on it: search by household code, member code and
 * name, check-in saves through the editor service, and deck scans. The other tests check that the
 * schema tables exist and that first-run setup stores the role passwords. Each check opens its own
 * connection with foreign keys enabled, to read back what the services wrote.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Application;
using PantryDeskCore.Backup;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PantryDeskCore.Services;

namespace PantryDesk.Tests.Core;

public sealed class CoreJobsTests : TestDatabase
{
    /// <summary>
    /// Every read-back uses the same connection setup as the services. The caller owns the
    /// connection and disposes it with `using`.
    /// </summary>
    private static SqliteConnection Open()
    {
        var connection = DatabaseManager.GetConnection();
        DatabaseManager.OpenWithForeignKeys(connection);
        return connection;
    }

    /// <summary>
    /// It is internal so ReportServiceTests can seed data with it. It creates a primary adult born
    /// 1980 and a second member born 2015, and the report figures for two people and one child
    /// follow from these two members.
    /// </summary>
    internal static async Task<Household> CreateHouseholdAsync(string first = "Ada", string last = "Lovelace")
    {
        var members = new List<HouseholdMember>
        {
            new() { FirstName = first, LastName = last, Birthday = new DateTime(1980, 5, 1), IsPrimary = true, Races = ["White"] },
            new() { FirstName = "Byron", LastName = last, Birthday = new DateTime(2015, 1, 2), Races = ["White"] }
        };
        var request = new NewHouseholdRequest("12 Main St", "", "Spokane", "WA", "99201", "5095550100", "", members);
        return await new HouseholdCreationService().CreateAsync(request);
    }

    [Fact]
    public void NewDatabaseIsCreatedAndMigrated()
    {
        Assert.True(File.Exists(DatabaseManager.GetDatabasePath()));
        using var connection = Open();
        // Passes only if all four named tables exist. The roles table exists at this point but
        // holds no complete role set until first-run setup runs.
        using var command = new SqliteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('households','household_members','service_events','auth_roles')", connection);
        Assert.Equal(4L, (long)command.ExecuteScalar()!);
        Assert.False(AuthRoleRepository.HasAllRoles(connection));
    }

    [Fact]
    public void FirstRunSetsRolePasswordsAndOnlyTheRightOneVerifies()
    {
        var store = new MemoryPassphraseStore();
        var draft = new FirstRunSetupDraft { EntryPassword = "entry1", AdminPassword = "admin1", DeckPassword = "deck1" };
        // Commits all three role passwords in one step. The admin password also ends up in the
        // passphrase store, which the final assertion checks.
        FirstRunProvisioningService.CommitCreate(draft, new BackupPassphraseService(), store);

        using var connection = Open();
        Assert.True(AuthRoleRepository.HasAllRoles(connection));
        Assert.True(AuthRoleRepository.VerifyPassword(connection, "Admin", "admin1"));
        Assert.False(AuthRoleRepository.VerifyPassword(connection, "Admin", "entry1"));
        // An unknown role name fails verification instead of throwing.
        Assert.False(AuthRoleRepository.VerifyPassword(connection, "Nobody", "admin1"));
        Assert.Equal("admin1", store.Value);
    }

    [Fact]
    public async Task HouseholdWithMembersIsCreatedWithCodesAndFoundByCodeAndName()
    {
        var household = await CreateHouseholdAsync();
        // The first household in an empty database is expected to get code H00001.
        Assert.Equal("H00001", household.HouseholdCode);

        var search = new CheckInService();
        // The test expects the short lowercase form "h1" to find H00001, and expects the single
        // hit to be the primary member.
        var byCode = Assert.Single(await search.SearchMembersAsync("h1"));
        Assert.Equal(household.Id, byCode.Household.Id);
        Assert.True(byCode.Member.IsPrimary);

        var memberCode = household.Members.Single(m => m.FirstName == "Byron").MemberCode;
        Assert.StartsWith("M", memberCode);
        Assert.Equal("Byron", Assert.Single(await search.SearchMembersAsync(memberCode)).Member.FirstName);
        // A first-name and last-name fragment together narrow the result to one member.
        Assert.Equal("Ada", Assert.Single(await search.SearchMembersAsync("ada love")).Member.FirstName);
        Assert.Empty(await search.SearchMembersAsync("Nobody"));
    }

    [Fact]
    public async Task CheckInSavesCompletedVisitAndSecondVisitNeedsOverride()
    {
        var household = await CreateHouseholdAsync();
        var editor = new ServiceEventEditorService();
        var today = DateOnly.FromDateTime(DateTime.Today);

        var state = await editor.LoadForCreateAsync(household.Id, today);
        Assert.True(state.Eligibility.IsEligible);
        // With a null override reason, a first visit that is eligible saves as Completed.
        var saved = await editor.SaveAsync(state, null);
        Assert.Equal("Completed", saved.EventStatus);

        var second = await editor.LoadForCreateAsync(household.Id, today);
        Assert.False(second.Eligibility.IsEligible);
        Assert.True(editor.RequiresOverridePrompt(second));
        // A second visit on the same day is refused without a reason. Given a reason, it is saved
        // and the reason is kept, so the household ends with two events.
        await Assert.ThrowsAsync<InvalidOperationException>(() => editor.SaveAsync(second, null));
        var extra = await editor.SaveAsync(second, "Family emergency");
        Assert.Equal("Family emergency", extra.OverrideReason);

        using var connection = Open();
        Assert.Equal(2, ServiceEventRepository.GetByHouseholdId(connection, household.Id).Count);
    }

    [Fact]
    public async Task DeckScanRecordsOneSelfServeVisitPerDay()
    {
        var household = await CreateHouseholdAsync();
        var deck = new DeckScanService();
        var today = DateOnly.FromDateTime(DateTime.Today);

        // The code is set once creation returns, hence the null-forgiving operator.
        var first = await deck.ProcessScanAsync(household.HouseholdCode!, today);
        Assert.Equal(DeckScanStatus.Success, first.Status);
        Assert.Equal("SelfServe", first.CreatedEvent!.EventType);
        Assert.Equal(DeckScanStatus.DuplicateToday, (await deck.ProcessScanAsync(household.HouseholdCode!, today)).Status);
        // A scan on the next day succeeds again, so duplicates are judged per date.
        Assert.Equal(DeckScanStatus.Success, (await deck.ProcessScanAsync(household.HouseholdCode!, today.AddDays(1))).Status);
        // H09999 has the right shape but matches no household, while "hello" is rejected as not a
        // code at all.
        Assert.Equal(DeckScanStatus.HouseholdNotFound, (await deck.ProcessScanAsync("H09999", today)).Status);
        Assert.Equal(DeckScanStatus.InvalidBarcode, (await deck.ProcessScanAsync("hello", today)).Status);

        // A self-serve visit does not use up the household's monthly visit.
        using var connection = Open();
        Assert.True(EligibilityService.IsEligibleThisMonth(connection, household.Id, DateTime.Today));
    }
}
