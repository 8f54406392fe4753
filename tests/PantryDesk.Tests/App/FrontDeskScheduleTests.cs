/*
 * Runs front-desk work as the Entry role on ShellTestBase's shell. Each test drives a view model
 * and its modals through Run, Modal and WaitFor, then checks the stored service events with
 * ServiceEventRepository. Households come from CoreJobsTests.CreateHouseholdAsync, and members are
 * picked by searching their code with CheckInService, the same search the desk uses.
 * RemovePantryDays clears the calendar so bookings stay appointments, and OpenBookingAsync and
 * BookAsync give the booking path the appointment tests share. The address lookup test takes its
 * key from the env file, and the deck scan test switches the session to the Deck role first.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PantryDesk.Tests.Core;
using PantryDeskApp.Configuration;
using PantryDeskApp.Models;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Views;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using static PantryDesk.Tests.App.StartupFlowTests;

namespace PantryDesk.Tests.App;

/// <summary>
/// Front-desk jobs: address autocomplete, appointments, service history, deck scan.
/// </summary>
public sealed class FrontDeskScheduleTests : ShellTestBase
{
    public FrontDeskScheduleTests() : base("Entry")
    {
    }

    private static async Task<MemberSearchResult> FindAsync(string code) =>
        Assert.Single(await new CheckInService().SearchMembersAsync(code));

    private static IReadOnlyList<ServiceEvent> EventsOf(Household household)
    {
        using var connection = DatabaseManager.GetConnection();
        return ServiceEventRepository.GetByHouseholdId(connection, household.Id);
    }

    /// <summary>Add Appointment → member picked.</summary>
    private async Task<AddAppointmentModalViewModel> OpenBookingAsync(AppointmentsViewModel appointments, Household household)
    {
        Run(appointments.AddAppointmentCommand);
        // Waits for the booking modal the command opened.
        var modal = await Modal<AddAppointmentModalViewModel>();
        // Resolves the member as if the result had been picked from the modal's search.
        await modal.OnMemberResolvedAsync(await FindAsync(household.HouseholdCode!));
        return modal;
    }

    /// <summary>
    /// Removes the pantry schedule and its days, so a booking on any date is saved as an appointment
    /// (one on a pantry day would be saved as a pantry-day visit).
    /// </summary>
    private static void RemovePantryDays()
    {
        using var connection = DatabaseManager.GetConnection();
        // Every schedule and every day already generated is deleted, so no date is a pantry day.
        foreach (var schedule in PantryScheduleRepository.GetAll(connection))
        {
            PantryScheduleRepository.Delete(connection, schedule.Id);
        }
        foreach (var pantryDay in PantryDayRepository.GetAll(connection))
        {
            PantryDayRepository.Delete(connection, pantryDay.Id);
        }
    }

    /// <summary>Add Appointment → member picked → Add, for the given day (tomorrow when null).</summary>
    private async Task<AddAppointmentModalViewModel> BookAsync(AppointmentsViewModel appointments, Household household, DateTime? day = null)
    {
        var modal = await OpenBookingAsync(appointments, household);
        // With no date given, the modal keeps its own default, which the appointments test expects
        // to be tomorrow.
        if (day is not null)
        {
            modal.EventDateLocal = day;
        }
        Run(modal.SaveCommand);
        return modal;
    }

    [AvaloniaFact]
    public async Task StreetPickIsStandardisedAndCityTypoIsOffered()
    {
        // Each line of the env file loses its "export " prefix and is split at the first "=".
        // Single fails unless exactly one line names the key variable.
        var key = File.ReadLines("/tmp/pantrydesk-stubs/env")
            .Select(l => l.Replace("export ", "").Split('=', 2))
            .Single(p => p[0] == GeoapifyApiKeyProvider.EnvironmentVariableName)[1];
        // The earlier value is put back in finally, so other tests keep their environment.
        var previous = Environment.GetEnvironmentVariable(GeoapifyApiKeyProvider.EnvironmentVariableName);
        Environment.SetEnvironmentVariable(GeoapifyApiKeyProvider.EnvironmentVariableName, key);
        try
        {
            var profile = HouseholdProfileViewModel.ForNew(AppModel);
            Activate(profile);

            // A partial street is typed. Suggestions arrive later, so WaitFor polls for the first
            // one.
            profile.StreetField.Text = "1203 N Gr";
            var suggestion = await WaitFor<string>(() => profile.StreetField.Suggestions.FirstOrDefault());
            Assert.StartsWith("1203 N Greene St, Spokane, WA 99202", suggestion);
            // Picking a suggestion fills street, city and ZIP. The test waits for the ZIP to be
            // filled before it reads the city.
            profile.StreetField.SelectedSuggestion = suggestion;
            await WaitFor<string>(() => profile.CityZip.ZipText == "99202" ? profile.CityZip.CityText : null);
            Assert.Equal("1203 N Greene St", profile.Address);
            Assert.Equal("Spokane", profile.CityZip.CityText);

            // A city prefix gives a list of matches. A misspelt name instead gives one typo
            // suggestion, and accepting it fills both city and ZIP.
            profile.CityZip.CityText = "Vad";
            Assert.Equal("Vader", await WaitFor<string>(() => profile.CityZip.CitySuggestions.FirstOrDefault()));
            profile.CityZip.CityText = "Winlok";
            Assert.Equal("Winlock", await WaitFor<string>(() => profile.CityZip.TypoSuggestion));
            Run(profile.CityZip.AcceptTypoCommand);
            Assert.Equal(("Winlock", "98596"), (profile.CityZip.CityText, profile.CityZip.ZipText));
        }
        finally
        {
            Environment.SetEnvironmentVariable(GeoapifyApiKeyProvider.EnvironmentVariableName, previous);
        }
    }

    [AvaloniaFact]
    public async Task AppointmentsAreBookedListedCompletedCancelledAndMarkedNoShow()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        RemovePantryDays();
        Overlay();
        var appointments = new AppointmentsViewModel(AppModel);
        Activate(appointments);

        var first = await BookAsync(appointments, household);
        // No date was set, so the booking used the modal's default.
        Assert.Equal(DateTime.Today.AddDays(1), first.EventDateLocal);
        // Waits for each row to appear before the next booking, so all three are listed before
        // their ids are read in the list's order.
        await WaitFor<AppointmentRow>(() => appointments.FutureAppointments.ElementAtOrDefault(0));
        await BookAsync(appointments, household, DateTime.Today.AddDays(40));
        await WaitFor<AppointmentRow>(() => appointments.FutureAppointments.ElementAtOrDefault(1));
        await BookAsync(appointments, household, DateTime.Today.AddDays(41));
        await WaitFor<AppointmentRow>(() => appointments.FutureAppointments.ElementAtOrDefault(2));
        var ids = appointments.FutureAppointments.Select(a => a.Id).ToList();
        // With no pantry days, every booking is stored as a scheduled appointment.
        Assert.All(EventsOf(household), e => Assert.Equal(("Appointment", "Scheduled"), (e.EventType, e.EventStatus)));

        appointments.SelectAppointment(ids[0]);
        Run(appointments.CompleteCommand);
        var complete = await Modal<CompleteAppointmentModalViewModel>();
        await WaitFor<ServiceEventEditorState>(() => complete.EditorState);
        Run(complete.SaveCommand);
        // WaitFor takes a non-null value as done, so the empty string marks the moment the list
        // has shrunk.
        await WaitFor<string>(() => appointments.FutureAppointments.Count == 2 ? "" : null);

        appointments.SelectAppointment(ids[1]);
        Run(appointments.CancelCommand);
        var cancel = await Modal<CancelAppointmentModalViewModel>();
        await WaitFor<ServiceEventEditorState>(() => cancel.EditorState);
        Run(cancel.MarkCancelledCommand);
        await WaitFor<string>(() => appointments.FutureAppointments.Count == 1 ? "" : null);

        appointments.SelectAppointment(ids[2]);
        Run(appointments.CancelCommand);
        cancel = await Modal<CancelAppointmentModalViewModel>();
        await WaitFor<ServiceEventEditorState>(() => cancel.EditorState);
        Run(cancel.MarkNoShowCommand);
        await WaitFor<string>(() => appointments.FutureAppointments.Count == 0 ? "" : null);

        var saved = EventsOf(household).ToDictionary(e => e.Id);
        // Completing the appointment is expected to give it today's date.
        Assert.Equal(("Completed", DateTime.Today), (saved[ids[0]].EventStatus, saved[ids[0]].EventDate));
        Assert.Equal("Cancelled", saved[ids[1]].EventStatus);
        Assert.Equal("NoShow", saved[ids[2]].EventStatus);
    }

    [AvaloniaFact]
    public async Task AppointmentInAnAlreadyServedMonthNeedsAnOverrideReason()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        RemovePantryDays();
        var editor = new ServiceEventEditorService();
        // A completed visit tomorrow marks the household as served in that month. Tomorrow is
        // always in the same month as that visit, whatever today is.
        var visit = await editor.LoadForCreateAsync(household.Id, DateOnly.FromDateTime(DateTime.Today.AddDays(1)));
        await editor.SaveAsync(visit with { EventStatus = "Completed", VisitType = "Shop" }, null);
        Overlay();
        var appointments = new AppointmentsViewModel(AppModel);
        Activate(appointments);

        // The modal's eligibility follows a newly picked date: another month is open, the served one is not.
        var booking = await OpenBookingAsync(appointments, household);
        booking.EventDateLocal = DateTime.Today.AddMonths(2);
        // Two months ahead is always a different month from tomorrow, so the booking is eligible
        // there.
        await WaitFor<string>(() => booking.IsEligible ? "" : null, "eligible in the newly picked month");
        booking.EventDateLocal = DateTime.Today.AddDays(1);
        // The result is inverted here: null while still eligible, so the wait ends only once the
        // modal turns ineligible.
        await WaitFor<string>(() => booking.IsEligible ? null : "", "ineligible in the served month");
        Run(booking.SaveCommand);
        var prompt = await WaitFor<OverrideRequiredModal>(() => Overlay().Children.OfType<OverrideRequiredModal>().FirstOrDefault());
        var confirm = prompt.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Confirm"));
        // The click is raised straight on the button. With no reason given, the validation text
        // shows and nothing new is stored, so the completed visit is the only event.
        confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(prompt.FindControl<TextBlock>("ValidationText")!.IsVisible);
        Assert.Single(EventsOf(household));

        // With a reason filled in, Confirm books the appointment and stores the reason with it.
        prompt.FindControl<TextBox>("ReasonBox")!.Text = "Manager approved";
        confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitFor<AppointmentRow>(() => appointments.FutureAppointments.FirstOrDefault());
        var booked = EventsOf(household).Single(e => e.EventStatus == "Scheduled");
        Assert.Equal("Manager approved", booked.OverrideReason);
    }

    [AvaloniaFact]
    public async Task ServiceHistoryFiltersSortsTotalsAndEditsThroughTheEditor()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        Overlay();
        var history = new ServiceHistoryViewModel(AppModel);
        Activate(history);

        // One event of each status is created for the same household through the editor modal.
        foreach (var status in new[] { "Completed", "Cancelled" })
        {
            Run(history.CreateEventCommand);
            var create = await Modal<ServiceEventEditorModalViewModel>();
            await create.OnMemberResolvedAsync(await FindAsync(household.HouseholdCode!));
            create.SelectedVisitType = "Shop";
            create.SelectedStatus = status;
            Run(create.SaveCommand);
            await WaitFor<ServiceEventRow>(() => history.Events.FirstOrDefault(r => r.Status == status));
        }
        // Both events belong to one household, and only the completed one counts as a service.
        Assert.Equal((1, 2, 1), (history.SummaryUniqueHouseholds, history.SummaryTotalPeople, history.SummaryCompletedServices));

        // Sorting by status puts Cancelled before Completed, alphabetically.
        Run(history.SortCommand, "Status");
        Assert.Equal(["Cancelled", "Completed"], history.Events.Select(r => r.Status));
        history.SelectedStatus = "Completed";
        var completed = await WaitFor<ServiceEventRow>(() => history.Events.Count == 1 ? history.Events[0] : null);
        // Both events are dated today, so Last Month empties the list, and a custom range from
        // yesterday to today brings the completed one back.
        history.SelectedDateRange = "Last Month";
        await WaitFor<string>(() => history.Events.Count == 0 ? "" : null);
        history.CustomStartDateLocal = DateTime.Today.AddDays(-1);
        history.CustomEndDateLocal = DateTime.Today;
        history.SelectedDateRange = "Custom";
        await WaitFor<ServiceEventRow>(() => history.Events.FirstOrDefault());

        // The completed event is edited through the same editor modal, and the row and the stored
        // event must both show the changes.
        history.SelectEvent(completed.ServiceEventId);
        Run(history.EditEventCommand);
        var edit = await Modal<ServiceEventEditorModalViewModel>();
        edit.SelectedVisitType = "TEFAP Only";
        edit.Notes = "Edited at the desk";
        Run(edit.SaveCommand);
        await WaitFor<ServiceEventRow>(() => history.Events.FirstOrDefault(r => r.VisitType == "TEFAP Only"));
        var saved = EventsOf(household).Single(e => e.Id == completed.ServiceEventId);
        Assert.Equal(("TEFAP Only", "Edited at the desk"), (saved.VisitType, saved.Notes));
    }

    [AvaloniaFact]
    public async Task DeckScanRecordsOneVisitADayShowsEachOutcomeAndLogsOut()
    {
        var household = await CoreJobsTests.CreateHouseholdAsync();
        // The session switches from Entry to Deck before the deck scan screen is opened.
        SessionManager.Logout();
        SessionManager.Login("Deck");
        AppModel.NavigateToDeckScan("Deck");
        var deck = await WaitFor<DeckScanViewModel>(() => AppModel.CurrentViewModel);

        // Waits until LastResult is a different object from the one before the scan. This way each
        // scan waits for its own result even when the feedback text repeats.
        async Task<string> Scan(string code)
        {
            var before = deck.LastResult;
            deck.BarcodeInput = code;
            Run(deck.ProcessScanCommand);
            await WaitFor<DeckScanResult>(() => deck.LastResult != before ? deck.LastResult : null);
            return deck.ScanFeedback;
        }

        Assert.Equal("Recorded.", await Scan(household.HouseholdCode!));
        // A member code of a household already recorded today is refused, so the household still
        // has one visit.
        Assert.Equal("Already recorded today.", await Scan(household.Members[0].MemberCode!));
        Assert.Equal("Household not found.", await Scan("H09999"));
        // Text that is neither a household nor a member code gets the format hint.
        Assert.StartsWith("Scan a household or member code", await Scan("hello"));
        var visit = Assert.Single(EventsOf(household));
        // A deck scan is stored as a completed self-serve visit of type Deck Only.
        Assert.Equal(("SelfServe", "Completed", "Deck Only"), (visit.EventType, visit.EventStatus, visit.VisitType));
        Assert.Equal(3, deck.RecentScans.Count);

        // Logging out of the deck screen ends the session and returns to the login screen.
        Run(deck.LogOutCommand);
        await WaitFor<LoginViewModel>(() => AppModel.CurrentViewModel);
        Assert.False(SessionManager.IsLoggedIn);
    }
}
