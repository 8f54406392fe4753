/*
 * Runs the sign-in screen and reports how the user left it through a one-shot completion task that
 * the caller awaits. Whether a live database existed at construction decides which actions are
 * enabled. Sign-in opens the database and checks the roles. It then verifies the password,
 * bootstraps the database and runs a cloud backup catch-up before it records the session and
 * navigates by role. On first run, Get Started and Restore only set the completion result. Demo
 * mode switches configuration, prepares and bootstraps a database, and signs in as Admin. A failed
 * password clears the field and signals the view to refocus it once the busy state has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Application;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Security;
using PantryDeskApp.Configuration;
using PantryDeskApp.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class LoginViewModel : ViewModelBase {
    private readonly AppViewModel _app;
    private readonly StartupDatabaseBootstrap _bootstrap;
    private readonly bool _coldRestoreSucceededThisSession;
    private readonly bool _orchestratorAwaitingCompletion;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
    /// TrySetResult. Every outcome uses TrySetResult, so only the first outcome counts and later
    /// ones are ignored.
    /// </summary>
    private readonly TaskCompletionSource<EntryScreenResult> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Pushed to the view when the password box should get focus again after a failed attempt.
    /// </summary>
    private readonly Subject<System.Reactive.Unit> _passwordRefocusRequested = new();
    /// <summary>
    /// Prefilled with the first entry of RoleOptions.
    /// </summary>
    private string _username = "Entry";
    private string _password = string.Empty;
    private string _errorMessage = string.Empty;
    private string _restoreSuccessMessage = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isBusy;
    /// <summary>
    /// Set by the failure branches of ExecuteLoginAsync and consumed in its finally block, so the
    /// refocus happens after IsBusy is cleared.
    /// </summary>
    private bool _requestPasswordRefocusAfterLogin;

    /// <summary>
    /// The login code matches only "Admin" and "Deck" by name. Any other role that verifies is sent
    /// to check-in.
    /// </summary>
    public static IReadOnlyList<string> RoleOptions { get; } = new[] { "Entry", "Admin", "Deck" };

    public LoginViewModel(AppViewModel app, EntryScreenContext context) {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        ArgumentNullException.ThrowIfNull(context);
        _bootstrap = context.Bootstrap;
        _coldRestoreSucceededThisSession = context.ColdRestoreSucceededThisSession;
        _orchestratorAwaitingCompletion = context.OrchestratorAwaitingCompletion;
        RestoreSuccessMessage = context.RestoreSuccessMessage ?? string.Empty;

        var dbPath = DatabaseManager.GetDatabasePath();
        // Computed once, so every canExecute lambda and RequestPasswordRefocus read this fixed
        // value for the life of the screen.
        HasLiveDatabase = !AppFirstRunDetector.IsFirstRun(dbPath);

        // Login needs a live database, no busy work, a username that is not blank and a non-empty
        // password. A password of a single space passes, because only IsNullOrEmpty is checked.
        var loginCanExecute = this.WhenAnyValue(
            x => x.Username,
            x => x.Password,
            x => x.IsBusy,
            (u, p, busy) => HasLiveDatabase
                && !busy
                && !string.IsNullOrWhiteSpace(u)
                && !string.IsNullOrEmpty(p));

        LoginCommand = ReactiveCommand.CreateFromTask(ExecuteLoginAsync, loginCanExecute);

        // Get Started and Restore are enabled only on first run, so they are never available while
        // Login is.
        var entryBusyCanExecute = this.WhenAnyValue(x => x.IsBusy, busy => !HasLiveDatabase && !busy);
        GetStartedCommand = ReactiveCommand.Create(ExecuteGetStarted, entryBusyCanExecute);
        RestoreCommand = ReactiveCommand.Create(ExecuteRestore, entryBusyCanExecute);

        // Demo mode is offered in both states whenever nothing is busy.
        var demoModeCanExecute = this.WhenAnyValue(x => x.IsBusy, busy => !busy);
        TryDemoModeCommand = ReactiveCommand.CreateFromTask(ExecuteTryDemoModeAsync, demoModeCanExecute);
    }

    /// <summary>
    /// Builds an empty <see cref="EntryScreenContext"/> with no restore-success banner.
    /// </summary>
    public LoginViewModel(AppViewModel app)
        : this(app, new EntryScreenContext(
            null,
            false,
            new StartupDatabaseBootstrap(app.BackupPassphraseService, app.BackupPassphraseStore),
            false)) {
    }

    /// <summary>True when a usable live database already exists on this computer (returning user).</summary>
    public bool HasLiveDatabase { get; }

    /// <summary>True on genuine first-run.</summary>
    public bool IsFirstRunState => !HasLiveDatabase;

    /// <summary>Friendly subtitle shown under the welcome heading.</summary>
    public string SubtitleText {
        get {
            if (!HasLiveDatabase) {
                return "Get started on this computer or restore from a backup";
            }
            return "Sign in to continue";
        }
    }

    public string Username {
        get => _username;
        set => this.RaiseAndSetIfChanged(ref _username, value);
    }

    public string Password {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    public string ErrorMessage {
        get => _errorMessage;
        set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    public string RestoreSuccessMessage {
        get => _restoreSuccessMessage;
        private set => this.RaiseAndSetIfChanged(ref _restoreSuccessMessage, value);
    }

    /// <summary>
    /// RestoreSuccessMessage is assigned only in the constructor, so this value is fixed after
    /// construction.
    /// </summary>
    public bool HasRestoreSuccessMessage => !string.IsNullOrEmpty(RestoreSuccessMessage);

    public string StatusMessage {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public bool IsBusy {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> LoginCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> GetStartedCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RestoreCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> TryDemoModeCommand { get; }

    public IObservable<System.Reactive.Unit> PasswordRefocusRequested => _passwordRefocusRequested;

    /// <summary>Completes when the user leaves the Login screen.</summary>
    public Task<EntryScreenResult> Completion => _completion.Task;

    /// <summary>
    /// Cancels the pending Login wait so the orchestrator doesn't wait forever.
    /// </summary>
    public void CancelLogin() {
        // Has no effect if another outcome has already completed the task.
        _completion.TrySetResult(new EntryScreenResult(EntryScreenOutcome.Cancelled));
    }

    /// <summary>First-run path: tell the orchestrator to route to CreateDatabase.</summary>
    private void ExecuteGetStarted() => _completion.TrySetResult(new EntryScreenResult(EntryScreenOutcome.GetStarted));

    /// <summary>First-run path: tell the orchestrator to route into the full restore wizard.</summary>
    private void ExecuteRestore() => _completion.TrySetResult(new EntryScreenResult(EntryScreenOutcome.Restore));

    private async Task ExecuteTryDemoModeAsync() {
        ErrorMessage = string.Empty;
        IsBusy = true;
        StatusMessage = "Starting demo…";
        try {
            // Demo configuration is switched on before the database work, and the catch block
            // switches it off again if any later step throws.
            AppConfig.EnterDemoMode();
            DemoDatabaseProvisioner.EnsurePresent();

            // Database setup runs off the UI thread. ConfigureAwait(true) resumes on the captured
            // context, so the property changes that follow are raised there.
            await Task.Run(() => DatabaseManager.InitializeDatabase())
                .ConfigureAwait(true);
            StatusMessage = "Preparing…";
            var b2Config = B2BackupConfigProvider.Resolve();
            await Task.Run(() => _bootstrap.BootstrapDatabase(b2Config))
                .ConfigureAwait(true);
            // Demo always signs in with the Admin role, and that role is reported in the Demo
            // result.
            SessionManager.Login("Admin");
            StatusMessage = string.Empty;
            // Navigation finishes before the completion is set, so the awaiting caller sees the
            // outcome after the shell has moved.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => _app.NavigateToCheckIn("Admin"));
            _completion.TrySetResult(new EntryScreenResult(EntryScreenOutcome.Demo, "Admin"));
        } catch (Exception ex) {
            AppConfig.ExitDemoMode();
            ErrorMessage = "Could not start demo mode: " + ex.Message;
        } finally {
            // Runs on success as well, so the busy state and status always reset.
            IsBusy = false;
            StatusMessage = string.Empty;
        }
    }

    private async Task ExecuteLoginAsync() {
        ErrorMessage = string.Empty;
        // These guards repeat the canExecute checks for direct execution. Trimming turns " Admin "
        // into "Admin".
        var roleName = Username?.Trim() ?? string.Empty;
        var password = Password ?? string.Empty;
        if (string.IsNullOrWhiteSpace(roleName)) {
            ErrorMessage = "Please enter a role (Entry, Admin, or Deck).";
            return;
        }
        if (string.IsNullOrEmpty(password)) {
            ErrorMessage = "Please enter a password.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Signing in…";
        try {
            // The connection is disposed when the try block exits, before the finally block runs.
            using var connection = DatabaseManager.InitializeDatabase();

            if (!AuthRoleRepository.HasAllRoles(connection)) {
                // When a caller awaits Completion, the setup problem is handed back as
                // NeedsInitialSetup. Otherwise the repair wizard runs in place and no completion
                // result is set here.
                if (_orchestratorAwaitingCompletion) {
                    _completion.TrySetResult(new EntryScreenResult(EntryScreenOutcome.NeedsInitialSetup));
                    return;
                }
                StatusMessage = "Repair required…";
                await _app.RunRepairSetupWizardAsync().ConfigureAwait(true);
                return;
            }

            bool passwordValid;
            // A throw from verification is shown as an error and handled like a wrong password,
            // instead of leaving the method.
            try {
                passwordValid = AuthRoleRepository.VerifyPassword(connection, roleName, password);
            } catch (Exception ex) {
                ErrorMessage = "Login failed: " + ex.Message;
                Password = string.Empty;
                _requestPasswordRefocusAfterLogin = true;
                return;
            }

            if (!passwordValid) {
                ErrorMessage = "Invalid password, please try again.";
                Password = string.Empty;
                _requestPasswordRefocusAfterLogin = true;
                return;
            }

            StatusMessage = "Preparing…";
            // Bootstrap and backup catch-up run only after the password is accepted. Only the
            // bootstrap is moved off the UI thread.
            var b2Config = B2BackupConfigProvider.Resolve();
            await Task.Run(() => _bootstrap.BootstrapDatabase(b2Config))
                .ConfigureAwait(true);
            await _bootstrap.RunPreAuthCloudBackupCatchUpAsync(b2Config, _coldRestoreSucceededThisSession)
                .ConfigureAwait(true);
            // The session is recorded only after both backup steps complete.
            SessionManager.Login(roleName);
            // The match is ordinal, so only the exact text "Admin" stores the typed password as
            // the backup passphrase. The app and the Admin tab's backup panel are then told that
            // the passphrase state changed.
            if (string.Equals(roleName, "Admin", StringComparison.Ordinal)) {
                CloudBackupCoordinator.PersistAdminPassphrase(_app.BackupPassphraseService, _app.BackupPassphraseStore, password);
                _app.NotifyBackupPassphraseStateChanged();
                _app.GetSessionTab<AdminViewModel>(ShellTab.Admin).DataBackup.NotifyPassphraseStateChanged();
            }
            Password = string.Empty;
            StatusMessage = string.Empty;
            // "Deck" goes to the scanning screen. Every other role goes to check-in.
            if (roleName == "Deck") {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => _app.NavigateToDeckScan(roleName));
            } else {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => _app.NavigateToCheckIn(roleName));
            }
            _completion.TrySetResult(new EntryScreenResult(EntryScreenOutcome.SignedIn, roleName));
        } finally {
            IsBusy = false;
            StatusMessage = string.Empty;
            if (_requestPasswordRefocusAfterLogin) {
                _requestPasswordRefocusAfterLogin = false;
                RequestPasswordRefocus();
            }
        }
    }

    private void RequestPasswordRefocus() {
        // No refocus signal is sent on first run.
        if (!HasLiveDatabase) {
            return;
        }

        _passwordRefocusRequested.OnNext(System.Reactive.Unit.Default);
    }
}
