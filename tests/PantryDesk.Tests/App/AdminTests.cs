/*
 * Drives the admin screen's pantry settings, security and developer options parts under the
 * Avalonia headless dispatcher, then checks the results through the repositories, the
 * machine-local state and the files written for sent events. Each test gets its own database from
 * TestDatabase. The constructor stores the three role passwords and logs in as Admin before it
 * builds AppViewModel and AdminViewModel, and Dispose undoes these steps in reverse. Run, Activate
 * and WaitFor come from StartupFlowTests through the static using. Settle pumps the UI queue for
 * the throttled password checks, and NthSaturday and PantryDaysOn give the expected and the stored
 * pantry days for the schedule test.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PantryDeskApp.Services;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Security;
using Sentry;
using static PantryDesk.Tests.App.StartupFlowTests;

namespace PantryDesk.Tests.App;

/// <summary>
/// Admin jobs: pantry settings and schedules, role passwords, idle logout, Developer Options.
/// </summary>
public sealed class AdminTests : TestDatabase
{
    private readonly AppViewModel _app;
    private readonly AdminViewModel _admin;

    public AdminTests()
    {
        // The connection is closed before any view model is built. The password test depends on
        // these values, since it expects "admin1" to be accepted as the current Admin password.
        using (var connection = DatabaseManager.GetConnection())
        {
            AuthRoleRepository.SetRolePasswordForProvisioning(connection, "Entry", "entry1");
            AuthRoleRepository.SetRolePasswordForProvisioning(connection, "Admin", "admin1");
            AuthRoleRepository.SetRolePasswordForProvisioning(connection, "Deck", "deck1");
        }

        // The session is opened before the view models are created, and Dispose closes it so the
        // next test starts with no one logged in.
        SessionManager.Login("Admin");
        _app = new AppViewModel();
        _admin = new AdminViewModel(_app);
    }

    public override void Dispose()
    {
        // Teardown runs in reverse order of setup: the admin view model first, then the session,
        // then the base class's database.
        _admin.Dispose();
        SessionManager.Logout();
        base.Dispose();
    }

    /// <summary>Runs the UI thread's queue for a while, past the security tab's 150 ms throttle.</summary>
    private static async Task Settle()
    {
        // 30 rounds with a 10 ms delay each take at least 300 ms, twice the throttle. RunJobs in
        // every round runs whatever the throttled checks have posted to the UI thread by then.
        for (var i = 0; i < 30; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    /// <summary>Pantry days on the given weekday in the years the settings rebuild.</summary>
    private static List<DateTime> PantryDaysOn(DayOfWeek day, IReadOnlyCollection<int> years)
    {
        // Every pantry day is read and then filtered in memory. Taking .Date drops any time of
        // day, so the results compare equal to NthSaturday's midnight values.
        using var connection = DatabaseManager.GetConnection();
        return PantryDayRepository.GetAll(connection)
            .Select(d => d.PantryDate.Date)
            .Where(d => d.DayOfWeek == day && years.Contains(d.Year))
            .ToList();
    }

    private static DateTime NthSaturday(int year, int month, int n)
    {
        var first = new DateTime(year, month, 1);
        // The offset is the count of days from the 1st to the first Saturday, plus whole weeks for
        // later ones. For example, a month whose 1st is a Wednesday (3) gives (6 - 3 + 7) % 7 = 3,
        // so the 4th; with n = 3 it adds 14, giving the 18th. A month that starts on a Saturday
        // gives offset 0, so the 1st.
        return first.AddDays(((int)DayOfWeek.Saturday - (int)first.DayOfWeek + 7) % 7 + 7 * (n - 1));
    }

    [AvaloniaFact]
    public void PantryDetailsAndReportingYearStartAreSaved()
    {
        var settings = _admin.PantrySettings;
        Activate(settings);

        settings.FoodPantryName = "Riverside Food Pantry";
        settings.StreetAddress = "808 W Main Ave, Spokane, WA 99201";
        // Each part has its own save command and status flag, so both flags are checked after both
        // saves.
        Run(settings.SavePantryInfoCommand);
        settings.ResetMonth = 7;
        settings.ResetDay = 15;
        Run(settings.SaveReportingPeriodStartCommand);

        Assert.True(settings.PantryInfoStatusIsSuccess);
        Assert.True(settings.ReportingPeriodStartStatusIsSuccess);
        using var connection = DatabaseManager.GetConnection();
        // The values are read back by their raw stored keys. Month and day are stored as text.
        Assert.Equal("Riverside Food Pantry", ConfigRepository.GetValue(connection, "food_bank_name"));
        Assert.Equal("808 W Main Ave, Spokane, WA 99201", ConfigRepository.GetValue(connection, "street_address"));
        Assert.Equal("7", ConfigRepository.GetValue(connection, "reporting_period_start_month"));
        Assert.Equal("15", ConfigRepository.GetValue(connection, "reporting_period_start_day"));
    }

    [AvaloniaFact]
    public void SchedulesAddedEditedAndRemovedDecideThePantryDays()
    {
        var settings = _admin.PantrySettings;
        Activate(settings);
        var today = DateTime.Today;
        // From October on, next year's days are expected as well. A run in November therefore
        // checks this year and the next, and one in March checks only this year.
        int[] years = today.Month >= 10 ? [today.Year, today.Year + 1] : [today.Year];

        // Add: first Saturday of every month.
        Run(settings.AddScheduleCommand);
        settings.EditorName = "Saturday Market";
        settings.EditorDayOfWeek = DayOfWeek.Saturday;
        settings.EditorTimeSlot = "9-11AM";
        // Occurrence 1 is the first Saturday of the month. All twelve months are turned on because
        // a schedule with no active month is refused, as the next test shows.
        Run(settings.ToggleEditorOccurrenceCommand, 1);
        for (var month = 1; month <= 12; month++)
        {
            Run(settings.ToggleEditorMonthCommand, month);
        }
        Run(settings.SaveScheduleCommand);

        Assert.Equal("Schedule added.", settings.ScheduleStatusMessage);
        var schedule = Assert.Single(settings.Schedules, s => s.Name == "Saturday Market");
        // The expected list is built year by year and month by month. Assert.Equal on lists
        // compares in order, so the stored days must come back in date order.
        var firstSaturdays = years.SelectMany(y => Enumerable.Range(1, 12).Select(m => NthSaturday(y, m, 1))).ToList();
        Assert.Equal(firstSaturdays, PantryDaysOn(DayOfWeek.Saturday, years));

        // Edit: the 3rd Saturday instead of the 1st; future days follow, past ones stay.
        settings.SelectSchedule(schedule.Id);
        Run(settings.EditScheduleCommand);
        // Toggling 1 off and 3 on moves the schedule from the first Saturday to the third.
        Run(settings.ToggleEditorOccurrenceCommand, 1);
        Run(settings.ToggleEditorOccurrenceCommand, 3);
        Run(settings.SaveScheduleCommand);

        Assert.Equal("Schedule updated.", settings.ScheduleStatusMessage);
        var thirdSaturdays = years.SelectMany(y => Enumerable.Range(1, 12).Select(m => NthSaturday(y, m, 3)));
        // Only days after today are compared, because days already past keep their old dates.
        Assert.Equal(
            thirdSaturdays.Where(d => d > today),
            PantryDaysOn(DayOfWeek.Saturday, years).Where(d => d > today));

        // Remove, with confirmation: no future Saturdays are left.
        Run(settings.RemoveScheduleCommand);
        Assert.True(settings.IsRemoveConfirmVisible);
        Run(settings.ConfirmRemoveCommand);

        Assert.Equal("Schedule removed.", settings.ScheduleStatusMessage);
        Assert.DoesNotContain(settings.Schedules, s => s.Name == "Saturday Market");
        // Past Saturdays may remain, so only future ones are checked.
        Assert.DoesNotContain(PantryDaysOn(DayOfWeek.Saturday, years), d => d > today);
    }

    [AvaloniaFact]
    public void AScheduleWithoutActiveMonthsIsNotSaved()
    {
        var settings = _admin.PantrySettings;
        Activate(settings);

        // No month is toggled on here, so the save has to fail with the active-month message.
        Run(settings.AddScheduleCommand);
        settings.EditorName = "Saturday Market";
        settings.EditorTimeSlot = "9-11AM";
        Run(settings.ToggleEditorOccurrenceCommand, 1);
        Run(settings.SaveScheduleCommand);

        Assert.Equal("Select at least one active month.", settings.ScheduleStatusMessage);
        Assert.DoesNotContain(settings.Schedules, s => s.Name == "Saturday Market");
    }

    [AvaloniaFact]
    public async Task AdminPasswordChangeChecksTheCurrentPasswordAndBecomesTheBackupPassphrase()
    {
        var security = _admin.Security;
        Activate(security);
        // It is used as a plain ICommand so CanExecute and Execute can be called directly and at
        // once.
        ICommand change = security.ChangePasswordCommand;

        security.SelectedRole = "Admin";
        security.CurrentPassword = "wrong";
        // Both the wrong current password and the new one are rejected, so the command cannot run.
        security.NewPassword = security.ConfirmPassword = "abc";
        await Settle();
        Assert.False(security.IsCurrentPasswordValid);
        Assert.False(security.IsNewPasswordValid);
        Assert.False(change.CanExecute(null));

        security.CurrentPassword = "admin1";
        security.NewPassword = security.ConfirmPassword = "admin22";
        // The current-password check runs behind the throttle, so this polls until it turns valid
        // rather than waiting for a fixed time.
        await WaitFor<string>(() => security.IsCurrentPasswordValid ? "valid" : null);
        Assert.True(change.CanExecute(null));
        change.Execute(null);

        Assert.True(security.PasswordStatusIsSuccess, security.PasswordStatusMessage);
        using (var connection = DatabaseManager.GetConnection())
        {
            Assert.True(AuthRoleRepository.VerifyPassword(connection, "Admin", "admin22"));
            Assert.False(AuthRoleRepository.VerifyPassword(connection, "Admin", "admin1"));
        }
        // Changing the Admin password also stores the new one as the backup passphrase.
        Assert.True(_app.BackupPassphraseStore.TryLoad(out var passphrase));
        Assert.Equal("admin22", passphrase);
    }

    [AvaloniaFact]
    public void IdleTimeoutMinutesAndSwitchAreSavedAndTheTimerIsToldOfThem()
    {
        var security = _admin.Security;
        var notified = 0;
        // Counts how many times the app is told that the idle settings changed.
        _app.IdleTimeoutSettingsChanged += (_, _) => notified++;

        // Setting the text saves the value at once, with no command.
        security.IdleTimeoutText = "1";
        Assert.Equal(1, CloudBackupSettings.GetIdleTimeoutMinutes());

        // Out of range (1 to 360): marked invalid, and the saved value stays.
        security.IdleTimeoutText = "0";
        Assert.True(security.IdleTimeoutShowsInvalid);
        Assert.Equal(1, CloudBackupSettings.GetIdleTimeoutMinutes());

        security.IdleTimeoutEnabled = false;
        Assert.False(MachineLocalState.IsIdleTimeoutActive());
        Assert.Equal(1, notified);
    }

    [AvaloniaFact]
    public async Task TestPiiScrubbingSendsTheMessageWithAddressPhoneAndEmailRedacted()
    {
        const string stubState = "/tmp/pantrydesk-stubs";
        // Each line of the shared env file loses its "export " prefix, and the value is the text
        // after the first "=" on the line that names the variable. Split with a limit of 2 keeps
        // any later "=" in the value.
        var dsn = File.ReadLines(Path.Combine(stubState, "env"))
            .Select(line => line.Replace("export ", string.Empty))
            .First(line => line.StartsWith(SentryMonitoring.DsnEnvironmentVariable + "="))
            .Split('=', 2)[1];
        // A project of its own, so this event is told apart from those of another test run beside it.
        var project = Random.Shared.Next(1000, int.MaxValue);
        // Keeps the text up to and including the last "/" and swaps in the random project number.
        // For example, ".../42" becomes ".../12345".
        dsn = dsn[..(dsn.LastIndexOf('/') + 1)] + project;
        // The earlier value is put back in finally, so later tests see the same environment.
        var previousDsn = Environment.GetEnvironmentVariable(SentryMonitoring.DsnEnvironmentVariable);
        Environment.SetEnvironmentVariable(SentryMonitoring.DsnEnvironmentVariable, dsn);
        try
        {
            // Initialize reads the variable, so it must be set before this call.
            SentryMonitoring.Initialize();
            var developerOptions = new DeveloperOptionsViewModel(_app.UpdateService, _app.ModalService);
            await developerOptions.TestPiiScrubbingCommand.Execute();
            Assert.True(developerOptions.SentryTestStatusIsSuccess, developerOptions.SentryTestStatusMessage);
        }
        finally
        {
            // The SDK is shut down before the event files are read and before any other test
            // initializes it again.
            SentrySdk.Close();
            Environment.SetEnvironmentVariable(SentryMonitoring.DsnEnvironmentVariable, previousDsn);
        }

        // The "-p{project}-" pattern selects only this test's events. Single fails if more or
        // fewer than one of them carries the scrub test message.
        var sent = Directory.GetFiles(Path.Combine(stubState, "sentry-events"), $"*-p{project}-*")
            .Select(File.ReadAllText)
            .Single(text => text.Contains("PII scrub test"));
        // The placeholders must be present and each original piece of contact data absent.
        Assert.Contains("address=[address] phone=[phone] email=[email]", sent);
        Assert.DoesNotContain("Fake St", sent);
        Assert.DoesNotContain("123-4567", sent);
        Assert.DoesNotContain("fake@example.com", sent);
    }

    [AvaloniaFact]
    public async Task WithoutADsnCrashReportingStaysOff()
    {
        var previousDsn = Environment.GetEnvironmentVariable(SentryMonitoring.DsnEnvironmentVariable);
        // Setting null removes the variable, so no DSN is set.
        Environment.SetEnvironmentVariable(SentryMonitoring.DsnEnvironmentVariable, null);
        try
        {
            SentryMonitoring.Initialize();
            var developerOptions = new DeveloperOptionsViewModel(_app.UpdateService, _app.ModalService);
            // With no DSN, reporting stays inactive and the test send is reported as a failure.
            await developerOptions.SendTestEventCommand.Execute();

            Assert.False(SentryMonitoring.IsActive);
            Assert.False(developerOptions.SentryTestStatusIsSuccess);
        }
        finally
        {
            Environment.SetEnvironmentVariable(SentryMonitoring.DsnEnvironmentVariable, previousDsn);
        }
    }
}
