/*
 * Drives the front-desk screens through their view models on the headless Avalonia platform,
 * against the test database. Each test seeds households through the core helpers, opens a tab or a
 * profile, sets properties and runs commands. It then waits on modals or on stored rows, because
 * loading and saving finish asynchronously. The private helpers read a household back with its
 * members, list its service events, record a completed Shop visit through the editor service, and
 * open a Check-In tab. Asserts usually read the database again rather than trust view-model state,
 * so they show what a save actually committed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PantryDesk.Tests.Core;
using PantryDeskApp.Models;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Views;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using static PantryDesk.Tests.App.StartupFlowTests;

namespace PantryDesk.Tests.App;

/// <summary>
/// Front-desk jobs: check-in, households, new household, household profile, members, notes.
/// </summary>
public sealed class FrontDeskTests : ShellTestBase
{
    /// <summary>
    /// Passes the Entry role to the shell base; CheckIn gives its view model the same role.
    /// </summary>
    public FrontDeskTests() : base("Entry")
    {
    }

    /// <summary>
    /// Finds the one button in the modal's visual tree whose content equals the label and raises
    /// its Click event directly, so the button's handler runs without pointer input. Single throws
    /// if the label is missing or appears twice.
    /// </summary>
    private static void Click(Control modal, string label) =>
        modal.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Reads the household fresh and attaches its members, so asserts see committed rows rather
    /// than the profile's in-memory copy. The null-forgiving read means an unknown id fails on the
    /// members line rather than returning null.
    /// </summary>
    private static Household Load(int householdId)
    {
        using var connection = DatabaseManager.GetConnection();
        var household = HouseholdRepository.GetById(connection, householdId)!;
        household.Members = HouseholdMemberRepository.GetByHouseholdId(connection, householdId);
        return household;
    }

    /// <summary>
    /// Opens a new connection on every call, so it can be polled repeatedly inside WaitFor while a
    /// save is still in flight.
    /// </summary>
    private static IReadOnlyList<ServiceEvent> EventsOf(int householdId)
    {
        using var connection = DatabaseManager.GetConnection();
        return ServiceEventRepository.GetByHouseholdId(connection, householdId);
    }

    /// <summary>
    /// Records a visit without the UI by loading the editor's defaults for that household and day,
    /// then setting status and visit type. It saves with a null override reason.
    /// </summary>
    private static async Task SaveVisitAsync(Household household, DateTime day)
    {
        var editor = new ServiceEventEditorService();
        var visit = await editor.LoadForCreateAsync(household.Id, DateOnly.FromDateTime(day));
        await editor.SaveAsync(visit with { EventStatus = "Completed", VisitType = "Shop" }, null);
    }

    /// <summary>
    /// Builds a Check-In view model for the Entry role and activates it. Callers then wait for
    /// search results instead of reading them at once.
    /// </summary>
    private CheckInViewModel CheckIn()
    {
        var checkIn = new CheckInViewModel(AppModel, "Entry");
        Activate(checkIn);
        return checkIn;
    }

    [AvaloniaFact]
    public async Task CheckInFindsByNameAndCodeShowsAlertsFirstAndSavesACompletedVisit()
    {
        // The created household has two members sharing a surname. Byron is picked out so that his
        // member code and id can drive the search and the final check.
        var household = await CoreJobsTests.CreateHouseholdAsync();
        var byron = household.Members.Single(m => m.FirstName == "Byron");
        using (var connection = DatabaseManager.GetConnection())
        {
            // Only a note flagged ShowOnCheckIn is expected in the alert modal that comes before
            // check-in.
            HouseholdNoteRepository.Create(connection, new HouseholdNote
            {
                HouseholdId = household.Id, Content = "Bring photo ID", ShowOnCheckIn = true, CreatedAt = DateTime.UtcNow
            });
        }
        Overlay();
        var checkIn = CheckIn();

        // A surname search gives one row per member, so this two-person household gives two rows.
        // WaitFor is handed "" once that holds and null until then, the pattern used throughout.
        checkIn.SearchQuery = "lovelace";
        await WaitFor<string>(() => checkIn.SearchResults.Count == 2 ? "" : null);
        // A member-code search narrows the results to one row, which the view model selects
        // itself. SelectedMember is read only once the count is one.
        checkIn.SearchQuery = byron.MemberCode;
        var row = await WaitFor<MemberSearchGridRow>(() => checkIn.SearchResults.Count == 1 ? checkIn.SelectedMember : null);
        Assert.Equal(byron.Id, row.Source.Member.Id);

        // Creating an event shows the alert first. The check-in modal must not be in the overlay
        // until the alert is dismissed.
        Run(checkIn.CreateEventCommand);
        var alert = await Modal<CheckInAlertViewModel>();
        Assert.Equal("Bring photo ID", Assert.Single(alert.AlertNotes).Content);
        Assert.DoesNotContain(Overlay().Children, c => c.DataContext is CheckInModalViewModel);
        Run(alert.DismissCommand);

        var modal = await Modal<CheckInModalViewModel>();
        // The editor state loads asynchronously, so eligibility is read only after it arrives.
        // With no earlier visit, the household is eligible.
        await WaitFor<ServiceEventEditorState>(() => modal.EditorState);
        Assert.True(modal.IsEligible);
        modal.SelectedVisitType = "TEFAP Only";
        Run(modal.SaveCommand);
        // The saved event is Completed, dated today, carries the chosen visit type, and is tied to
        // the member selected by the search.
        var visit = await WaitFor<ServiceEvent>(() => EventsOf(household.Id).SingleOrDefault());
        Assert.Equal(("Completed", "TEFAP Only", DateTime.Today, byron.Id),
            (visit.EventStatus, visit.VisitType, visit.EventDate.Date, visit.ScheduledForMemberId));
        // A successful save clears the search box.
        await WaitFor<string>(() => checkIn.SearchQuery == "" ? "" : null);

        // Toggling swaps the right panel between the appointments view and the pantry-day stats
        // view, so the new panel differs from the old one and is one of those two.
        var panel = checkIn.RightPanelViewModel;
        Run(checkIn.ToggleRightPanelCommand);
        Assert.NotSame(panel, checkIn.RightPanelViewModel);
        Assert.Contains(checkIn.RightPanelViewModel, new ViewModelBase[] { checkIn.Appointments, checkIn.PantryDayStats });
    }

    [AvaloniaFact]
    public async Task HouseholdsTabListsSearchesSortsAndCounts()
    {
        // Two households of two members each; only the first gets a visit today.
        var ada = await CoreJobsTests.CreateHouseholdAsync();
        await CoreJobsTests.CreateHouseholdAsync("Grace", "Hopper");
        await SaveVisitAsync(ada, DateTime.Today);
        var households = new HouseholdsViewModel(AppModel);
        Activate(households);

        await WaitFor<string>(() => households.FilteredHouseholds.Count == 2 ? "" : null);
        // Totals are 2 households, 4 members and 1 active this month from the one visit.
        // NewThisMonth is also 1, even though both households were created just now.
        Assert.Equal((2, 4, 1, 1), (households.TotalActiveHouseholds, households.TotalActiveMembers,
            households.ActiveThisMonth, households.NewThisMonth));
        // The default order is ascending by primary name.
        Assert.Equal(["Ada Lovelace", "Grace Hopper"], households.FilteredHouseholds.Select(r => r.PrimaryName));

        // Sorting again on the current column flips it to descending.
        Run(households.SortCommand, "PrimaryName");
        Assert.Equal(["Grace Hopper", "Ada Lovelace"], households.FilteredHouseholds.Select(r => r.PrimaryName));
        // A new sort column starts ascending. The visited household is not eligible (false) and
        // sorts before the other (true).
        Run(households.SortCommand, "IsEligible");
        Assert.Equal([false, true], households.FilteredHouseholds.Select(r => r.IsEligible));

        // The search ignores case, and the filtered list updates asynchronously.
        households.SearchQuery = "hopper";
        var found = await WaitFor<HouseholdRow>(() => households.FilteredHouseholds.Count == 1 ? households.FilteredHouseholds[0] : null);
        Assert.Equal("Grace Hopper", found.PrimaryName);
    }

    [AvaloniaFact]
    public async Task NewHouseholdIsValidatedCheckedForADuplicateAddressSavedAndCheckedIn()
    {
        // The existing household already holds H00001 and two member codes, so the new household
        // and member must get H00002 and M00003.
        var existing = await CoreJobsTests.CreateHouseholdAsync();
        Overlay();
        AppModel.NavigateToCheckIn("Entry");
        Run(AppModel.NavigateToHouseholdsCommand);
        var households = await WaitFor<HouseholdsViewModel>(() => AppModel.ActiveTab);
        await WaitFor<HouseholdRow>(() => households.FilteredHouseholds.FirstOrDefault());

        Run(households.NewHouseholdCommand);
        // A new profile shows the next household code before anything is saved.
        var profile = await ProfileAsync();
        Assert.Equal("H00002", profile.HouseholdCode);
        // Validation checks members before the address: with no member the member error comes
        // first, and only after a member is added does the address error appear.
        Run(profile.SaveCommand);
        await WaitFor<string>(() => profile.SaveErrorMessage == "At least one household member is required." ? "" : null);

        Run(profile.AddMemberCommand);
        var editor = await Modal<HouseholdMemberEditorViewModel>();
        editor.FirstNameField.Text = "Hedy";
        editor.LastNameField.Text = "Lamarr";
        editor.BirthdayLocal = new DateTime(1990, 11, 9);
        // The checked race option is written to the member's race rows on save, as checked further
        // down.
        editor.OmbRaceOptions.Single(o => o.Label == "White").IsChecked = true;
        Run(editor.SaveCommand);
        await WaitFor<HouseholdMember>(() => profile.Members.FirstOrDefault());
        Run(profile.SaveCommand);
        await WaitFor<string>(() => profile.SaveErrorMessage == "Street address is required." ? "" : null);

        // This address differs from the existing household's only in case and spacing, yet the
        // duplicate modal still names that household.
        profile.Address = "12  main st";
        profile.CityZip.CityText = "spokane";
        profile.CityZip.ZipText = "99201";
        Run(profile.SaveCommand);
        var duplicate = await Modal<AddressDuplicateViewModel>();
        Assert.Equal(existing.HouseholdCode, duplicate.HouseholdCode);
        // Continue Editing leaves the profile open and unsaved, so the next save with another
        // street goes through.
        Run(duplicate.ContinueEditingCommand);

        profile.Address = "40 Elm St";
        Run(profile.SaveCommand);
        // After a new household is saved, a prompt offers to check it in. Its HouseholdId is used
        // to read the stored rows back.
        var prompt = await Modal<CreateEventPromptViewModel>();
        var created = Load(prompt.HouseholdId);
        var member = Assert.Single(created.Members);
        // The address is stored upper-cased, and the sole member becomes primary and supplies the
        // primary name.
        Assert.Equal(("H00002", "40 ELM ST", "Hedy Lamarr"), (created.HouseholdCode, created.Address1, created.PrimaryName));
        Assert.Equal(("M00003", true, new DateTime(1990, 11, 9)), (member.MemberCode, member.IsPrimary, member.Birthday));
        using (var connection = DatabaseManager.GetConnection())
        {
            Assert.Equal(["White"], MemberRaceRepository.GetByMemberId(connection, member.Id));
        }
        await WaitFor<string>(() => households.FilteredHouseholds.Count == 2 ? "" : null);

        // Yes opens the check-in modal for the new household and makes Check-In the active tab.
        // Cancel then closes it without recording a visit.
        Run(prompt.YesCommand);
        var checkIn = await Modal<CheckInModalViewModel>();
        await WaitFor<ServiceEventEditorState>(() => checkIn.EditorState);
        Assert.Equal("H00002", checkIn.HouseholdCode);
        Assert.IsType<CheckInViewModel>(AppModel.ActiveTab);
        Run(checkIn.CancelCommand);
    }

    [AvaloniaFact]
    public async Task ProfileOpensFromEachTabSavesEditsAndAsksBeforeDiscarding()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        // The visit gives the service history tab exactly one row.
        await SaveVisitAsync(household, DateTime.Today);
        Overlay();

        var checkIn = CheckIn();
        // A search matching one household gets a member selected, which OpenProfile works from.
        checkIn.SearchQuery = "ada";
        await WaitFor<MemberSearchGridRow>(() => checkIn.SelectedMember);
        Run(checkIn.OpenProfileCommand);
        var profile = await ProfileAsync();
        Assert.Equal(household.Id, profile.HouseholdId);
        foreach (var tab in new[] { "Notes", "ServiceHistory", "IdCards", "Profile" })
        {
            Run(profile.SwitchTabCommand, tab);
            Assert.Equal(tab, profile.ActiveTab);
        }
        // This is the single visit saved at the start.
        Assert.Single(profile.FilteredServiceHistory);
        profile.Phone = "5095550199";
        Run(profile.SaveCommand);
        // Closed only once the save has refreshed the households list, so the next profile opens alone.
        await WaitFor<string>(() => Overlay().Children.Any(c => c.DataContext == profile) ? null : "");
        Assert.Equal("5095550199", Load(household.Id).Phone);

        var households = new HouseholdsViewModel(AppModel);
        Activate(households);
        await WaitFor<HouseholdRow>(() => households.FilteredHouseholds.FirstOrDefault());
        // SelectHousehold picks the row by id, and OpenProfile opens that row's household.
        households.SelectHousehold(household.Id);
        Run(households.OpenProfileCommand);
        profile = await ProfileAsync(profile);
        // Changing Unit leaves unsaved edits, so Cancel shows the unsaved-changes modal instead of
        // closing.
        profile.Unit = "Apt 2";
        Run(profile.CancelCommand);
        var ask = await Shown<UnsavedChangesModal>();
        // Keep Editing returns to the still-open profile. A second Cancel brings the modal back,
        // and Discard Changes closes the profile without writing, so Unit stays null.
        Click(ask, "Keep Editing");
        Assert.Contains(Overlay().Children, c => c.DataContext == profile);
        Run(profile.CancelCommand);
        Click(await Shown(ask), "Discard Changes");
        await WaitFor<string>(() => Overlay().Children.Any(c => c.DataContext == profile) ? null : "");
        Assert.Null(Load(household.Id).Unit);

        // Service history also opens a profile, for the household of the selected event.
        var history = new ServiceHistoryViewModel(AppModel);
        Activate(history);
        var visit = await WaitFor<ServiceEventRow>(() => history.Events.FirstOrDefault());
        history.SelectEvent(visit.ServiceEventId);
        Run(history.OpenProfileCommand);
        Assert.Equal(household.Id, (await ProfileAsync(profile)).HouseholdId);
    }

    [AvaloniaFact]
    public async Task MembersChangeWithTheProfileAndAreWrittenOnlyWhenItIsSaved()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        var profile = await OpenProfileAsync(household.Id);

        Run(profile.AddMemberCommand);
        var editor = await Modal<HouseholdMemberEditorViewModel>();
        // A partial first name yields Byron as the first suggestion.
        editor.FirstNameField.Text = "byr";
        Assert.Equal("Byron", await WaitFor<string>(() => editor.FirstNameField.Suggestions.FirstOrDefault()));
        // For a new first name, the last-name placeholder shows the household's surname. Saving
        // with the last name left empty stores that surname.
        editor.FirstNameField.Text = "Cara";
        Assert.Equal("Lovelace", editor.LastNameField.PlaceholderText);
        Run(editor.SaveCommand);
        var cara = await WaitFor<HouseholdMember>(() => profile.Members.FirstOrDefault(m => m.FirstName == "Cara"));
        Assert.Equal("Lovelace", cara.LastName);

        profile.SelectMember(cara);
        Run(profile.EditMemberCommand);
        editor = await Modal(editor);
        editor.SelectedVeteranStatus = "Veteran";
        Run(editor.SaveCommand);
        cara = await WaitFor<HouseholdMember>(() => profile.Members.FirstOrDefault(m => m.VeteranStatus == "Veteran"));
        profile.SelectMember(cara);
        // Promoting Cara and removing Byron update the profile's primary name at once.
        Run(profile.SetPrimaryCommand);
        profile.SelectMember(profile.Members.Single(m => m.FirstName == "Byron"));
        Run(profile.RemoveMemberCommand);
        Assert.Equal("Cara Lovelace", profile.PrimaryMemberName);
        // The database still holds the original two members: adding, editing, promoting and
        // removing stay in the profile until Save.
        Assert.Equal(["Ada", "Byron"], Load(household.Id).Members.Select(m => m.FirstName));

        Run(profile.SaveCommand);
        await WaitFor<string>(() => Load(household.Id).PrimaryName == "Cara Lovelace" ? "" : null);
        var saved = Load(household.Id).Members.OrderBy(m => m.FirstName).Select(m => (m.FirstName, m.IsPrimary, m.VeteranStatus));
        // After the save, Byron is gone, Ada is no longer primary, and Cara is stored as the
        // primary veteran.
        Assert.Equal([("Ada", false, null), ("Cara", true, "Veteran")], saved);
    }

    [AvaloniaFact]
    public async Task NotesAreAddedEditedDeletedAndOnlyUnexpiredAlertsShowAtCheckIn()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        var profile = await OpenProfileAsync(household.Id);
        Run(profile.SwitchTabCommand, "Notes");
        var notes = profile.NotesTab;

        AddEditNoteViewModel? editor = null;
        // Expiry is counted in days from today: one note a week out, one that expired yesterday,
        // one a month out.
        foreach (var (content, expires) in new[] { ("Peanut allergy", 7), ("Old reminder", -1), ("Temporary", 30) })
        {
            Run(notes.AddNoteCommand);
            editor = await Modal(editor);
            editor.Content = content;
            editor.ExpirationDateLocal = DateTime.Today.AddDays(expires);
            Run(editor.SaveCommand);
            // A saved note lands in either the active list or the expired list, depending on its
            // expiration date.
            await WaitFor<HouseholdNote>(() => notes.ActiveNotes.Concat(notes.ExpiredNotes).FirstOrDefault(n => n.Content == content));
        }
        // Only yesterday's note is expired, and DisplayNotes leaves expired notes out.
        Assert.Equal("Old reminder", Assert.Single(notes.ExpiredNotes).Content);
        Assert.DoesNotContain(notes.DisplayNotes, n => n.IsExpired);

        Run(notes.EditNoteCommand, notes.ActiveNotes.Single(n => n.Content == "Peanut allergy"));
        editor = await Modal(editor);
        editor.Content = "Severe peanut allergy";
        Run(editor.SaveCommand);
        await WaitFor<HouseholdNote>(() => notes.ActiveNotes.FirstOrDefault(n => n.Content == "Severe peanut allergy"));
        // Note edits and deletes are written at once, so the database can be checked straight
        // away: the expired note and the edited one remain.
        Run(notes.DeleteNoteCommand, notes.ActiveNotes.Single(n => n.Content == "Temporary"));
        using (var connection = DatabaseManager.GetConnection())
        {
            Assert.Equal(["Old reminder", "Severe peanut allergy"],
                HouseholdNoteRepository.GetByHouseholdId(connection, household.Id).Select(n => n.Content).Order());
        }

        Run(profile.CancelCommand);
        var checkIn = CheckIn();
        // Of the two stored notes, only the unexpired one appears as a check-in alert.
        checkIn.SearchQuery = household.HouseholdCode;
        await WaitFor<MemberSearchGridRow>(() => checkIn.SelectedMember);
        Run(checkIn.CreateEventCommand);
        var alert = await Modal<CheckInAlertViewModel>();
        Assert.Equal("Severe peanut allergy", Assert.Single(alert.AlertNotes).Content);
        Run(alert.DismissCommand);
        // Dismissing the alert leads to the check-in modal, which is cancelled so that no visit is
        // saved.
        Run((await Modal<CheckInModalViewModel>()).CancelCommand);
    }

    [AvaloniaFact]
    public async Task SecondCheckInInAMonthNeedsAnOverrideReasonButLastMonthsVisitDoesNot()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        // A visit dated one month back does not count against this month.
        await SaveVisitAsync(household, DateTime.Today.AddMonths(-1));
        Overlay();
        var checkIn = CheckIn();

        // Pressing Enter on a household code opens the check-in modal directly, with no separate
        // create step. Each call waits for that modal's editor state.
        async Task<CheckInModalViewModel> EnterCodeAsync(CheckInModalViewModel? previous)
        {
            checkIn.SearchQuery = household.HouseholdCode;
            Run(checkIn.HandleSearchEnterAsync());
            var modal = await Modal(previous);
            await WaitFor<ServiceEventEditorState>(() => modal.EditorState);
            return modal;
        }

        // Last month's visit leaves the household eligible. Saving adds this month's visit, for
        // two events in all.
        var first = await EnterCodeAsync(null);
        Assert.True(first.IsEligible);
        Run(first.SaveCommand);
        await WaitFor<string>(() => EventsOf(household.Id).Count == 2 ? "" : null);

        var second = await EnterCodeAsync(first);
        // After this month's visit the household is no longer eligible, so Save asks for an
        // override reason.
        Assert.False(second.IsEligible);
        Run(second.SaveCommand);
        var prompt = await Shown<OverrideRequiredModal>();
        // Cancel on the prompt saves nothing, and the count stays at two.
        Click(prompt, "Cancel");
        Assert.Equal(2, EventsOf(household.Id).Count);

        Run(second.SaveCommand);
        prompt = await Shown(prompt);
        // The reason typed into ReasonBox is stored on the new event, which is Completed and dated
        // today.
        prompt.FindControl<TextBox>("ReasonBox")!.Text = "Family emergency";
        Click(prompt, "Confirm");
        var extra = await WaitFor<ServiceEvent>(() => EventsOf(household.Id).FirstOrDefault(e => e.OverrideReason is not null));
        Assert.Equal(("Completed", DateTime.Today, "Family emergency"), (extra.EventStatus, extra.EventDate.Date, extra.OverrideReason));
    }

    [AvaloniaFact]
    public async Task SameNameOrAddressInAnotherHouseholdIsFlaggedButAnotherUnitIsNot()
    {
        var ada = await CoreJobsTests.CreateHouseholdAsync();
        // A second household at another street, built directly through the creation service with
        // one primary member.
        var grace = await new HouseholdCreationService().CreateAsync(new NewHouseholdRequest(
            "7 Pine Rd", "", "Spokane", "WA", "99201", "", "",
            [new() { FirstName = "Grace", LastName = "Hopper", Birthday = new DateTime(1976, 12, 9), IsPrimary = true }]));
        var profile = await OpenProfileAsync(grace.Id);

        Run(profile.AddMemberCommand);
        var editor = await Modal<HouseholdMemberEditorViewModel>();
        // This padded, differently cased name still matches a member of the first household. Save
        // Anyway keeps it, stored trimmed but with its case as typed.
        editor.FirstNameField.Text = " byron ";
        editor.LastNameField.Text = "LOVELACE";
        Run(editor.SaveCommand);
        var sameName = await Modal<MemberDuplicateViewModel>();
        Assert.Equal(ada.HouseholdCode, sameName.HouseholdCode);
        Run(sameName.SaveAnywayCommand);
        await WaitFor<HouseholdMember>(() => profile.Members.FirstOrDefault(m => m.FirstName == "byron"));

        // Differing only in case and a trailing space, this street matches the first household.
        // Continuing to edit leaves the stored address unchanged.
        profile.Address = "12 MAIN st ";
        Run(profile.SaveCommand);
        var sameAddress = await Modal<AddressDuplicateViewModel>();
        Assert.Equal(ada.HouseholdCode, sameAddress.HouseholdCode);
        Run(sameAddress.ContinueEditingCommand);
        Assert.Equal("7 PINE RD", Load(grace.Id).Address1);

        // The same street with a unit is not a duplicate, so the save completes. Awaiting
        // Completion gives true, and the address, unit and both members are stored.
        profile.Unit = "Apt 3";
        Run(profile.SaveCommand);
        Assert.True(await profile.Completion);
        var saved = Load(grace.Id);
        Assert.Equal(("12 MAIN ST", "APT 3", 2), (saved.Address1, saved.Unit, saved.Members.Count));
    }
}
