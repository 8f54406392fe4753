/*
 * Drives first-run startup end to end on a headless UI: ApplicationStartup runs with callbacks
 * bound to an AppViewModel, and the test follows AppViewModel.CurrentViewModel from the entry
 * screen through the get-started wizard to sign-in. WaitFor, which other test classes import
 * statically, pumps the UI dispatcher between reads so work queued on the UI thread keeps moving.
 */
using Avalonia.Threading;
using PantryDeskApp.Services;
using PantryDeskApp.Startup;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Security;

namespace PantryDesk.Tests.App;

public sealed class StartupFlowTests : TestDatabase
{
    /// <summary>
    /// No database is created, so the first entry screen reports HasLiveDatabase as false.
    /// </summary>
    public StartupFlowTests() : base(createDatabase: false)
    {
    }

    /// <summary>Runs the UI thread's queue until the condition holds.</summary>
    internal static async Task<T> WaitFor<T>(Func<object?> read, string? what = null) where T : class
    {
        // Up to 500 tries, each pumping the queue and then waiting 10 ms, so the wait gives up
        // after roughly five seconds.
        for (var i = 0; i < 500; i++)
        {
            Dispatcher.UIThread.RunJobs();
            // A null or a value of another type counts as not ready yet; callers map a true
            // condition to "" and a false one to null.
            if (read() is T found)
            {
                return found;
            }
            await Task.Delay(10);
        }
        throw new TimeoutException($"Timed out waiting for {what ?? typeof(T).Name}; last value: {read()}");
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task FirstRunWizardThenSignInLandsInTheShellAsAdmin()
    {
        var app = new AppViewModel();
        var callbacks = new AvaloniaStartupCallbacks(app);
        Run(new ApplicationStartup(app.BackupPassphraseService, app.BackupPassphraseStore).RunAsync(callbacks));

        var entry = await WaitFor<LoginViewModel>(() => app.CurrentViewModel);
        Assert.False(entry.HasLiveDatabase);
        Run(entry.GetStartedCommand);

        var wizard = await WaitFor<GetStartedWizardViewModel>(() => app.CurrentViewModel);
        var passwords = Assert.IsType<GetStartedPasswordsStepViewModel>(wizard.CurrentStepViewModel);
        passwords.EntryPassword = passwords.EntryPasswordConfirm = "entry1";
        passwords.AdminPassword = passwords.AdminPasswordConfirm = "admin1";
        passwords.DeckPassword = "deck1";
        // The deck confirmation deliberately differs, so Continue must keep the passwords step and
        // set an error.
        passwords.DeckPasswordConfirm = "deck2";
        Run(wizard.ContinueCommand);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(passwords, wizard.CurrentStepViewModel);
        Assert.NotEmpty(passwords.ErrorMessage);

        passwords.DeckPasswordConfirm = "deck1";
        Run(wizard.ContinueCommand);
        await WaitFor<GetStartedPantryInfoStepViewModel>(() => wizard.CurrentStepViewModel);
        Run(wizard.ContinueCommand);

        // Both entry screens are LoginViewModels, so this waits for the one that reports a live
        // database.
        var login = await WaitFor<LoginViewModel>(() => app.CurrentViewModel is LoginViewModel l && l.HasLiveDatabase ? l : null);
        login.Username = "Admin";
        // The entry password under the Admin username must be refused with an error and leave the
        // session signed out.
        login.Password = "entry1";
        Run(login.LoginCommand);
        await WaitFor<string>(() => string.IsNullOrEmpty(login.ErrorMessage) ? null : login.ErrorMessage);
        Assert.False(SessionManager.IsLoggedIn);

        login.Password = "admin1";
        Run(login.LoginCommand);
        await WaitFor<CheckInViewModel>(() => app.ActiveTab);
        Assert.Equal("Admin", SessionManager.CurrentRole);
        SessionManager.Logout();
    }
}
