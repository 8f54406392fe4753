/*
 * Checks demo mode and the startup path through updates and What's New by showing a real
 * MainWindow on the headless platform and running the app's own startup flow on a computer with no
 * database. StartDemoAsync is the path the tests share: startup reaches the login screen, Try Demo
 * Mode is pressed, and the test waits for the check-in tab. Find searches the window's visual tree
 * for a control. Dispose closes the window, logs out and leaves demo mode before the base class
 * tears down. The file also holds a test that is skipped unless asked for, which builds the demo
 * database with the app's services and copies it into the app's source folder.
 */
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PantryDeskApp.Configuration;
using PantryDeskApp.Services;
using PantryDeskApp.Startup;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Views;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using Velopack;
using static PantryDesk.Tests.App.StartupFlowTests;

namespace PantryDesk.Tests.App;

public sealed class DemoAndUpdatesTests : TestDatabase
{
    /// <summary>
    /// Set only by StartDemoAsync. Tests that never show a window leave it null, so Dispose uses ?.
    /// </summary>
    private MainWindow? _window;

    /// <summary>
    /// No database is created, so startup meets the computer as it would on a first run.
    /// </summary>
    public DemoAndUpdatesTests() : base(createDatabase: false)
    {
    }

    public override void Dispose()
    {
        _window?.Close();
        SessionManager.Logout();
        // Runs even when the test has already left demo mode, so the next test never starts in it.
        AppConfig.ExitDemoMode();
        base.Dispose();
    }

    /// <summary>
    /// Runs the program's startup flow on a computer with no database, in the main window, and
    /// presses Try Demo Mode.
    /// </summary>
    private async Task<AppViewModel> StartDemoAsync()
    {
        var app = new AppViewModel();
        _window = new MainWindow { DataContext = app };
        _window.Show();
        // Startup is given the app's passphrase service and store, and callbacks bound to this
        // AppViewModel, so the screens it opens show up in app.CurrentViewModel.
        Run(new ApplicationStartup(app.BackupPassphraseService, app.BackupPassphraseStore).RunAsync(new AvaloniaStartupCallbacks(app)));
        var entry = await WaitFor<LoginViewModel>(() => app.CurrentViewModel);
        Run(entry.TryDemoModeCommand);
        await WaitFor<CheckInViewModel>(() => app.ActiveTab);
        return app;
    }

    /// <summary>
    /// Returns null while the control is not in the tree. This lets WaitFor poll until a modal
    /// appears, and lets a test check that one never did. It needs _window, so it can only be used
    /// after StartDemoAsync.
    /// </summary>
    private T? Find<T>() where T : class => _window!.GetVisualDescendants().OfType<T>().FirstOrDefault();

    [AvaloniaFact]
    public async Task TryDemoModeSignsInAsAdminOnTheDemoDataAndLogOutLeavesDemoMode()
    {
        var app = await StartDemoAsync();

        Assert.True(AppConfig.IsDemoMode);
        Assert.Equal("Admin", SessionManager.CurrentRole);
        // Demo mode points DatabaseManager at the demo database file.
        Assert.EndsWith("pantrydesk-demo.db", DatabaseManager.GetDatabasePath());
        using (var connection = DatabaseManager.GetConnection())
        {
            Assert.NotEmpty(HouseholdRepository.GetAll(connection));
        }
        // In demo mode, automatic cloud backup and the idle logout are both off.
        Assert.False(MachineLocalState.Load().AutomaticCloudBackupEnabled);
        Assert.False(MachineLocalState.IsIdleTimeoutActive());

        Run(app.LogOutCommand);
        var entry = await WaitFor<LoginViewModel>(() => app.CurrentViewModel);
        Assert.False(AppConfig.IsDemoMode);
        Assert.False(SessionManager.IsLoggedIn);
        // Logging out of the demo leaves no live database behind, because none was created for
        // this test.
        Assert.False(entry.HasLiveDatabase);

        // This computer still has no database of its own, so Get Started leads on to the wizard.
        Run(entry.GetStartedCommand);
        await WaitFor<GetStartedWizardViewModel>(() => app.CurrentViewModel);
    }

    [AvaloniaFact]
    public async Task WithNoUpdateTheGatePassesStraightToTheWhatsNewPrompt()
    {
        var app = await StartDemoAsync();
        // This is not a packaged install and no update is found, so the update modal must never
        // appear.
        Assert.False(app.UpdateService.IsPackagedInstall);
        Assert.Null(await app.UpdateService.CheckForUpdatesAsync());

        var prompt = await WaitFor<WhatsNewPromptModalViewModel>(() => Find<WhatsNewPromptModal>()?.DataContext);
        Assert.Null(Find<UpdateAvailableModal>());

        Run(prompt.ShowMeCommand);
        var help = await WaitFor<HelpViewModel>(() => app.ActiveTab);
        Assert.True(help.IsWhatsNewActive);
        // Opening What's New records the running version as seen.
        Assert.Equal(AppVersionProvider.Display, MachineLocalState.Load().LastSeenVersion);
    }

    [AvaloniaFact]
    public void WhatsNewPicksTheNoteForAVersionAndAdvancesTheSeenVersion()
    {
        var service = new WhatsNewService();
        // A prerelease of 1.0.0 is matched to the 1.0.0 note, while 0.9.0 has no note.
        Assert.True(service.TryGetNoteForVersion(SemanticVersion.Parse("1.0.0-dev.2"), out var note));
        Assert.Equal("v1.0.0", note!.DisplayVersion);
        Assert.False(service.TryGetNoteForVersion(SemanticVersion.Parse("0.9.0"), out _));

        // Each advance moves the last seen version into PreviousVersion. After 1.0.0 and then
        // 1.1.0, the last seen version is 1.1.0 and the previous one is 1.0.0.
        MachineLocalState.AdvanceWhatsNewVersion("1.0.0");
        MachineLocalState.AdvanceWhatsNewVersion("1.1.0");
        var state = MachineLocalState.Load();
        Assert.Equal("1.1.0", state.LastSeenVersion);
        Assert.Equal("1.0.0", state.PreviousVersion);

        // Help › What's New lists the note, its "new" dot off because it is not newer than 1.0.0.
        var row = Assert.Single(new PantryDeskApp.ViewModels.Help.HelpWhatsNewViewModel().NoteRows);
        Assert.False(row.ShowNewDot);
    }

    [AvaloniaFact]
    public async Task WithAlwaysShowOffNoPromptIsOfferedButTheBuildIsStillMarkedSeen()
    {
        // The switch is written while demo mode is on, the mode StartDemoAsync later runs in. Demo
        // mode is then left again, so startup begins outside it.
        AppConfig.EnterDemoMode();
        MachineLocalState.SetAlwaysShowWhatsNew(false);
        AppConfig.ExitDemoMode();

        await StartDemoAsync();
        // Waits until a seen version has been stored, and only then checks that no prompt was
        // shown.
        await WaitFor<string>(() => MachineLocalState.Load().LastSeenVersion);
        Assert.Null(Find<WhatsNewPromptModal>());
    }

    /// <summary>
    /// Only the exact value "1" turns the rebuild on.
    /// </summary>
    public static bool RegenerateDemoDatabaseRequested =>
        Environment.GetEnvironmentVariable("PANTRYDESK_REGENERATE_DEMO_DB") == "1";

    /// <summary>
    /// Rebuilds the demo database shipped in the app (001_PantryDeskApp/src/Demo/pantrydesk.db)
    /// with the program's own migrator and services. Runs only with PANTRYDESK_REGENERATE_DEMO_DB=1.
    /// </summary>
    [Fact(Skip = "Set PANTRYDESK_REGENERATE_DEMO_DB=1 to rebuild the demo database", SkipUnless = nameof(RegenerateDemoDatabaseRequested))]
    public async Task RegenerateDemoDatabase()
    {
        // Creates the database; the value it returns is disposed straight away.
        DatabaseManager.InitializeDatabase().Dispose();
        var today = DateTime.Today;
        using (var connection = DatabaseManager.GetConnection())
        {
            DatabaseManager.OpenWithForeignKeys(connection);
            ConfigRepository.SetValue(connection, PantryConfigKeys.FoodBankName, "Demo Community Pantry");
            ConfigRepository.SetValue(connection, PantryConfigKeys.County, "Spokane");
            ConfigRepository.SetValue(connection, PantryConfigKeys.Manager, "Pat Demo");
            ConfigRepository.SetValue(connection, PantryConfigKeys.Phone, "5095550100");
            ConfigRepository.SetValue(connection, PantryConfigKeys.StreetAddress, "100 Main St, Spokane, WA 99201");
            ConfigRepository.SetValue(connection, PantryConfigKeys.MailingAddress, "PO Box 100, Spokane, WA 99201");
            // Days for last year and this year give the visit loop below recent pantry days to
            // use.
            PantryDayCalendarService.EnsurePantryDaysForYear(connection, today.Year - 1);
            PantryDayCalendarService.EnsurePantryDaysForYear(connection, today.Year);
        }

        (string First, string Last, string Street, string City, string Zip, int Age, string Race)[] people =
        [
            ("Maria", "Lopez", "12 Elm St", "Spokane", "99201", 41, "Hispanic or Latino"),
            ("James", "Carter", "340 Oak Ave", "Spokane Valley", "99206", 67, "Black or African American"),
            ("Linh", "Nguyen", "77 Pine Rd", "Spokane", "99205", 35, "Asian"),
            ("Robert", "Miller", "5 Cedar Ct", "Cheney", "99004", 72, "White"),
            ("Aiyana", "Begay", "910 Birch Ln", "Airway Heights", "99001", 29, "American Indian or Alaska Native"),
        ];
        var households = new List<Household>();
        foreach (var p in people)
        {
            var members = new List<HouseholdMember>
            {
                new() { FirstName = p.First, LastName = p.Last, Birthday = today.AddYears(-p.Age), IsPrimary = true, Races = [p.Race] },
                new() { FirstName = "Sam", LastName = p.Last, Birthday = today.AddYears(-(p.Age % 17 + 1)), Races = [p.Race] },
            };
            households.Add(await new HouseholdCreationService().CreateAsync(
                new NewHouseholdRequest(p.Street, "", p.City, "WA", p.Zip, "50955501" + households.Count.ToString("00"), "", members)));
        }

        using (var connection = DatabaseManager.GetConnection())
        {
            DatabaseManager.OpenWithForeignKeys(connection);
            // Up to six of the most recent pantry days up to today.
            var pantryDays = PantryDayRepository.GetRecentUpToToday(connection, 6);
            for (var d = 0; d < pantryDays.Count; d++)
            {
                for (var h = 0; h < households.Count; h++)
                {
                    // Skips some visits in a rotating pattern. On day 0 household 2 is skipped, on
                    // day 1 households 1 and 4, and on day 2 households 0 and 3.
                    if ((h + d) % 3 == 2)
                    {
                        continue;
                    }
                    ServiceEventRepository.Create(connection, new ServiceEvent
                    {
                        HouseholdId = households[h].Id,
                        EventType = "PantryDay",
                        EventStatus = "Completed",
                        EventDate = pantryDays[d].PantryDate,
                        EventTime = new TimeOnly(12, 10 * h),
                        VisitType = h == 3 ? "TEFAP Only" : "Shop with TEFAP",
                    });
                }
            }

            // The future appointment is booked for this household's primary member.
            var primary = HouseholdMemberRepository.GetByHouseholdId(connection, households[1].Id).First(m => m.IsPrimary);
            ServiceEventRepository.Create(connection, new ServiceEvent
            {
                HouseholdId = households[1].Id,
                EventType = "Appointment",
                EventStatus = "Scheduled",
                EventDate = today.AddDays(7),
                EventTime = new TimeOnly(10, 30),
                Notes = "Needs help carrying boxes",
                ScheduledForMemberId = primary.Id,
            });
            ServiceEventRepository.Create(connection, new ServiceEvent
            {
                HouseholdId = households[4].Id,
                EventType = "Appointment",
                EventStatus = "Completed",
                EventDate = today.AddDays(-10),
                EventTime = new TimeOnly(14, 0),
                VisitType = "Shop",
            });
            HouseholdNoteRepository.Create(connection, new HouseholdNote
            {
                HouseholdId = households[0].Id,
                Content = "Prefers Spanish; ask about the holiday box.",
                ShowOnCheckIn = true,
            });
        }

        // Microsoft.Data.Sqlite keeps pooled connections open, so the pools are cleared to let go
        // of the file before it is copied.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // CallerFilePath gives this source file's path. The target is reached from there by going
        // up three folders into the app's Demo folder.
        var target = Path.Combine(Path.GetDirectoryName(ThisFile())!, "..", "..", "..", "001_PantryDeskApp", "src", "Demo", "pantrydesk.db");
        File.Copy(DatabaseManager.GetDatabasePath(), target, overwrite: true);
    }

    private static string ThisFile([CallerFilePath] string path = "") => path;
}
