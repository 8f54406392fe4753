/*
 * Root view model that moves the desktop app between full-screen flows (startup, login, deck scan)
 * and the tabbed shell, and opens its modal dialogs through one shared overlay service.
 * Full-screen screens are pushed through a behaviour subject and surfaced as CurrentViewModel.
 * Shell tabs live in a session registry that is emptied whenever the shell is left. Entering a
 * session through NavigateToCheckIn or NavigateToDeckScan starts the backup interval, a catch-up
 * backup and a single-flight post-login prompt pipeline. LogOutAsync reverses this: it backs up
 * first, then stops the interval, clears the passphrase and returns to login. Household profile
 * modals are serialised, so a request that arrives while one is open waits until that one closes.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using PantryDeskApp.Configuration;
using PantryDeskApp.Models;
using PantryDeskApp.Services;
using PantryDeskCore.Application;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Models;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using ReactiveUI;
using Velopack;
using Velopack.Locators;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Root VM. Holds the session tabs (created on demand) and the current full-screen view model.
/// Switching tabs only swaps <see cref="ActiveTab"/> — never recreates state.
/// </summary>
public sealed class AppViewModel : ReactiveObject
{
    /// <summary>
    /// Upper bound on how long the post-login gate waits for the update feed. When the feed has not
    /// answered after 15 seconds, the gate is built without update information and the check's
    /// result is ignored.
    /// </summary>
    private static readonly TimeSpan UpdateFeedCheckCap = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Read-only projection of _current. Values are delivered on the main-thread scheduler, so
    /// CurrentViewModel change notifications reach bindings on the UI thread even when NavigateTo
    /// is called elsewhere.
    /// </summary>
    private readonly ObservableAsPropertyHelper<ViewModelBase> _currentVm;

    /// <summary>
    /// Seeded with null, so CurrentViewModel starts empty. NavigateTo(null) later uses the same
    /// null to clear the full-screen view while the shell is shown.
    /// </summary>
    private readonly System.Reactive.Subjects.BehaviorSubject<ViewModelBase?> _current =
        new(null!);

    /// <summary>
    /// Holds the shell tab instances for the current session. TeardownSessionTabs clears it on
    /// every path that leaves the shell, so the next login starts with fresh tabs.
    /// </summary>
    private readonly SessionTabRegistry _sessionTabs;

    /// <summary>
    /// Shared overlay host. Every Open*Async method below shows its modal here and hides it again
    /// in a finally block.
    /// </summary>
    public OverlayModalService ModalService { get; } = new();

    /// <summary>
    /// Updater handle for the packaged desktop install.
    /// </summary>
    public UpdateService UpdateService { get; } = new();

    /// <summary>
    /// Process-only holder for the unlocked backup passphrase. Cleared on logout.
    /// </summary>
    public BackupPassphraseService BackupPassphraseService { get; } = new();

    /// <summary>
    /// Cross-restart slot for the unlocked backup passphrase. Provisioning and the per-launch
    /// unlock write it / read it / delete it through this seam, so the store remains swappable.
    /// </summary>
    public IBackupPassphraseStore BackupPassphraseStore { get; } =
        PantryDeskApp.Security.BackupPassphraseStoreFactory.Create();

    /// <summary>
    /// Created lazily on the first StartCloudBackupInterval call and then reused. Later starts only
    /// call Start on the existing instance, keeping the config and refresh callback captured at
    /// creation.
    /// </summary>
    private CloudBackupIntervalService? _backupIntervalService;
    /// <summary>
    /// Replaced, with the old instance disposed, on each AttachIdleTimeout. DetachIdleTimeout only
    /// stops it.
    /// </summary>
    private IdleTimeoutService? _idleTimeoutService;
    /// <summary>
    /// Non-null only while an edit or new-household profile modal is open.
    /// NavigateToHouseholdProfile checks it to decide between opening now and queueing.
    /// </summary>
    private HouseholdProfileViewModel? _openHouseholdProfile;
    /// <summary>
    /// Holds at most one queued profile request. A newer request overwrites an older one: calls for
    /// 5 and then 9 while a profile is open result in only 9 being opened.
    /// </summary>
    private int? _pendingHouseholdProfileId;
    // Single-flight gate for post-login startup prompts (update gate + What's New). Reset to 0
    // before the spawned task stops running — see RunPostLoginPromptsAsync.
    private int _postLoginPromptsRunning;

    private ViewModelBase? _activeTab;
    private bool _isShellVisible;

    public bool IsBackupPassphraseUnlocked => BackupPassphraseService.IsUnlocked;

    public bool IsDemoMode => AppConfig.IsDemoMode;

    /// <summary>
    /// The indicator is hidden in demo mode even if a passphrase happens to be unlocked.
    /// </summary>
    public bool ShowPassphraseIndicator => IsBackupPassphraseUnlocked && !IsDemoMode;

    /// <summary>
    /// Raises change notifications for the derived flags whose inputs live in AppConfig, since they
    /// cannot notify on their own. The admin backup panel is told only if the Admin tab already
    /// exists.
    /// </summary>
    public void NotifyDemoModeStateChanged()
    {
        this.RaisePropertyChanged(nameof(IsDemoMode));
        this.RaisePropertyChanged(nameof(ShowPassphraseIndicator));
        AdminViewModel?.DataBackup.NotifySessionStateChanged();
    }

    public void NotifyBackupPassphraseStateChanged()
    {
        this.RaisePropertyChanged(nameof(IsBackupPassphraseUnlocked));
        this.RaisePropertyChanged(nameof(ShowPassphraseIndicator));
    }

    public AppViewModel()
    {
        // The projection has to be wired before anything can call NavigateTo. It is set up first
        // in the constructor.
        _currentVm = _current
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(CurrentViewModel));
        _sessionTabs = new SessionTabRegistry(this);

        // Shell must exist before the commands below, because the Admin and developer-options
        // commands take Shell.IsAdmin as their can-execute stream.
        Shell = new AppShellViewModel();

        // Unlike the other tab commands, this one never creates the check-in tab. It only switches
        // back to it if the current session already has one.
        NavigateToCheckInCommand = ReactiveCommand.Create(NavigateToCheckInTab);
        NavigateToAppointmentsCommand = ReactiveCommand.Create(() => { ActiveTab = _sessionTabs.GetOrCreate<AppointmentsViewModel>(ShellTab.Appointments); });
        // Enabled only while Shell.IsAdmin is true, so the Admin tab cannot be reached from the
        // command by a non-admin session.
        NavigateToAdminCommand = ReactiveCommand.Create(
            () => { ActiveTab = _sessionTabs.GetOrCreate<AdminViewModel>(ShellTab.Admin); },
            Shell.WhenAnyValue(x => x.IsAdmin));
        NavigateToHouseholdsCommand = ReactiveCommand.Create(() => { ActiveTab = _sessionTabs.GetOrCreate<HouseholdsViewModel>(ShellTab.Households); });
        NavigateToReportsCommand = ReactiveCommand.Create(() => { ActiveTab = _sessionTabs.GetOrCreate<ReportsViewModel>(ShellTab.Reports); });
        NavigateToServiceHistoryCommand = ReactiveCommand.Create(() => { ActiveTab = _sessionTabs.GetOrCreate<ServiceHistoryViewModel>(ShellTab.ServiceHistory); });
        NavigateToHelpCommand = ReactiveCommand.Create(() => { ActiveTab = _sessionTabs.GetOrCreate<HelpViewModel>(ShellTab.Help); });
        PrintFormsCommand = ReactiveCommand.Create(ModalService.ShowPrintForms);
        OpenDeveloperOptionsCommand = ReactiveCommand.Create(
            () => ModalService.ShowDeveloperOptions(UpdateService),
            Shell.WhenAnyValue(x => x.IsAdmin));
        LogOutCommand = ReactiveCommand.CreateFromTask(LogOutAsync);
        OpenProfileCommand = ReactiveCommand.CreateFromTask<int>(OpenProfileAsync);
        OpenNewHouseholdCommand = ReactiveCommand.CreateFromTask(OpenNewHouseholdAsync);
        OpenServiceEventEditorCommand = ReactiveCommand.CreateFromTask<ServiceEventEditorState, bool>(OpenServiceEventEditorAsync);
    }

    public AppShellViewModel Shell { get; }

    /// <summary>
    /// These accessors use TryGet, so they return null for a tab not yet opened this session and
    /// never create one as a side effect of a binding read.
    /// </summary>
    public CheckInViewModel? CheckInViewModel => _sessionTabs.TryGet<CheckInViewModel>(ShellTab.CheckIn);
    public AppointmentsViewModel? AppointmentsViewModel => _sessionTabs.TryGet<AppointmentsViewModel>(ShellTab.Appointments);
    public AdminViewModel? AdminViewModel => _sessionTabs.TryGet<AdminViewModel>(ShellTab.Admin);
    public HouseholdsViewModel? HouseholdsViewModel => _sessionTabs.TryGet<HouseholdsViewModel>(ShellTab.Households);
    public ReportsViewModel? ReportsViewModel => _sessionTabs.TryGet<ReportsViewModel>(ShellTab.Reports);
    public ServiceHistoryViewModel? ServiceHistoryViewModel => _sessionTabs.TryGet<ServiceHistoryViewModel>(ShellTab.ServiceHistory);
    public HelpViewModel? HelpViewModel => _sessionTabs.TryGet<HelpViewModel>(ShellTab.Help);

    public ViewModelBase? ActiveTab
    {
        get => _activeTab;
        set
        {
            // RaiseAndSetIfChanged returns early on an equal value, but the Is*Active flags below
            // are raised every time because they are computed from ActiveTab and have no backing
            // fields.
            this.RaiseAndSetIfChanged(ref _activeTab, value);
            this.RaisePropertyChanged(nameof(IsCheckInActive));
            this.RaisePropertyChanged(nameof(IsAppointmentsActive));
            this.RaisePropertyChanged(nameof(IsAdminActive));
            this.RaisePropertyChanged(nameof(IsHouseholdsActive));
            this.RaisePropertyChanged(nameof(IsReportsActive));
            this.RaisePropertyChanged(nameof(IsServiceHistoryActive));
            this.RaisePropertyChanged(nameof(IsHelpActive));
        }
    }

    /// <summary>
    /// Controls MainWindow visibility. True after NavigateToCheckIn, false on
    /// NavigateToLogin or NavigateToDeckScan.
    /// </summary>
    public bool IsShellVisible
    {
        get => _isShellVisible;
        private set => this.RaiseAndSetIfChanged(ref _isShellVisible, value);
    }

    /// <summary>
    /// Compares against the registry's own check-in instance instead of by type. The null check
    /// matters: with no tab active and no check-in tab created, ReferenceEquals(null, null) would
    /// otherwise report true.
    /// </summary>
    public bool IsCheckInActive => ActiveTab is not null && ReferenceEquals(ActiveTab, CheckInViewModel);
    public bool IsAppointmentsActive => ActiveTab is AppointmentsViewModel;
    public bool IsAdminActive => ActiveTab is AdminViewModel;
    public bool IsHouseholdsActive => ActiveTab is HouseholdsViewModel;
    public bool IsReportsActive => ActiveTab is ReportsViewModel;
    public bool IsServiceHistoryActive => ActiveTab is ServiceHistoryViewModel;
    public bool IsHelpActive => ActiveTab is HelpViewModel;

    public ViewModelBase? CurrentViewModel => _currentVm.Value;

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> NavigateToCheckInCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> NavigateToAppointmentsCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> NavigateToAdminCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> NavigateToHouseholdsCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> NavigateToReportsCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> NavigateToServiceHistoryCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> NavigateToHelpCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PrintFormsCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenDeveloperOptionsCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> LogOutCommand { get; }
    public ReactiveCommand<int, System.Reactive.Unit> OpenProfileCommand { get; }

    /// <summary>
    /// Duplicate-warning overlays are dismissed first because they belong to whatever household
    /// flow was in progress.
    /// </summary>
    public void NavigateToHouseholdProfile(int householdId)
    {
        ModalService.HideAddressDuplicate();
        ModalService.HideMemberDuplicate();

        // Only one profile modal is shown at a time. The open one is asked to cancel, and its
        // finally block in OpenProfileCoreAsync or OpenNewHouseholdAsync then opens the queued id
        // through TryOpenPendingHouseholdProfile.
        if (_openHouseholdProfile != null)
        {
            _pendingHouseholdProfileId = householdId;
            _openHouseholdProfile.CancelPendingCompletion();
            return;
        }

        // Fire-and-forget: the caller does not wait for the profile to close.
        _ = OpenProfileCoreAsync(householdId);
    }

    public void NavigateToAdminPrintIdCards()
    {
        // Non-admin sessions are ignored silently, matching the can-execute rule on
        // NavigateToAdminCommand.
        if (!Shell.IsAdmin)
        {
            return;
        }

        var admin = _sessionTabs.GetOrCreate<AdminViewModel>(ShellTab.Admin);
        ActiveTab = admin;
        admin.SwitchToPrintIdCards();
    }

    public void NavigateToHelpWhatsNew()
    {
        // What's New lives in a shell tab, so the call does nothing on deck sessions or while a
        // full-screen flow hides the shell.
        if (!IsShellVisible || SessionManager.IsDeck)
        {
            return;
        }

        var help = _sessionTabs.GetOrCreate<HelpViewModel>(ShellTab.Help);
        ActiveTab = help;
        help.SwitchToWhatsNew();
    }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenNewHouseholdCommand { get; }
    public ReactiveCommand<ServiceEventEditorState, bool> OpenServiceEventEditorCommand { get; }

    /// <summary>
    /// Passing null clears the full-screen view so the shell underneath is what the window shows.
    /// </summary>
    public void NavigateTo(ViewModelBase vm) => _current.OnNext(vm);

    /// <summary>
    /// Shows a full-screen onboarding/recovery flow before login or check-in shell.
    /// </summary>
    public void NavigateToStartupFlow(ViewModelBase vm)
    {
        // ActiveTab is cleared before the teardown so no binding keeps pointing at a tab instance
        // that has just been discarded.
        IsShellVisible = false;
        ActiveTab = null;
        TeardownSessionTabs();
        NavigateTo(vm);
    }

    /// <summary>
    /// Creates a fresh LoginViewModel, sets CurrentViewModel to it, and hides the shell.
    /// </summary>
    public void NavigateToLogin()
    {
        // Logout cleanup in dependency order: close overlays and the pending profile queue, stop
        // background backup and idle monitoring, then hide the shell and drop the tabs.
        ModalService.CloseAllContentOverlays();
        _openHouseholdProfile?.CancelPendingCompletion();
        _pendingHouseholdProfileId = null;
        StopCloudBackupInterval();
        DetachIdleTimeout();
        IsShellVisible = false;
        ActiveTab = null;
        TeardownSessionTabs();
        // With no pantry database yet (a demo ended on a new computer), the entry screen's Get
        // Started and Restore are handled by the startup flow, which ended when the demo began; it
        // runs again and shows the entry screen itself.
        if (PantryDeskCore.Data.AppFirstRunDetector.IsFirstRun(PantryDeskCore.Data.DatabaseManager.GetDatabasePath()))
        {
            // Fire-and-forget. The startup pipeline navigates on its own through the Avalonia
            // callbacks, so no LoginViewModel is created on this path.
            _ = new ApplicationStartup(BackupPassphraseService, BackupPassphraseStore)
                .RunAsync(new Startup.AvaloniaStartupCallbacks(this));
            return;
        }

        NavigateTo(new LoginViewModel(this));
    }

    public async Task RunRepairSetupWizardAsync()
    {
        var wizard = new GetStartedWizardViewModel(GetStartedWizardMode.Repair);
        NavigateToStartupFlow(wizard);

        // The await resumes on the UI context, which the navigation calls that follow rely on.
        var result = await wizard.Completion.ConfigureAwait(true);
        // A cancelled wizard, or a completed one without a draft, commits nothing and simply
        // returns to login.
        if (result.Outcome != GetStartedWizardOutcome.Completed || result.Draft == null)
        {
            NavigateToLogin();
            return;
        }

        // The draft is committed before the passphrase notifications so the indicator and the
        // admin backup panel read the new state.
        FirstRunProvisioningService.CommitRepair(result.Draft, BackupPassphraseService, BackupPassphraseStore);
        NotifyBackupPassphraseStateChanged();
        _sessionTabs.GetOrCreate<AdminViewModel>(ShellTab.Admin).DataBackup.NotifyPassphraseStateChanged();

        // Open the freshly provisioned database through the startup bootstrap.
        var b2Config = B2BackupConfigProvider.Resolve();
        // The database is bootstrapped before NavigateToLogin, so the first-run check there sees
        // the provisioned database and shows the normal login.
        new StartupDatabaseBootstrap(BackupPassphraseService, BackupPassphraseStore).BootstrapDatabase(b2Config);
        NavigateToLogin();
    }

    /// <summary>
    /// Ends the session through the same path as the Log out button: a routine cloud backup runs
    /// when due, the backup interval stops, the passphrase is cleared,
    /// <see cref="SessionManager.Logout"/> is called and the app returns to login.
    /// Also used by <see cref="IdleTimeoutService"/>.
    /// </summary>
    public async Task LogOutAsync()
    {
        // Capture demo state before the session is cleared.
        var wasDemo = AppConfig.IsDemoMode;

        // Routine automatic cloud backup on log out, only when there are changes to back up and
        // a backup can be attempted.
        var b2Config = B2BackupConfigProvider.Resolve();
        // Checks run cheapest first and short-circuit. Demo sessions never back up, and an
        // unchanged database (dirty tracker false) skips the remote check entirely.
        if (!wasDemo
            && CloudBackupCoordinator.IsRoutineAutomaticCloudBackupEnabled()
            && CloudBackupDirtyTracker.IsDirty()
            && CloudBackupCoordinator.CanAttemptAutomaticBackup(BackupPassphraseService, BackupPassphraseStore, b2Config))
        {
            var backupModal = new CloudBackupModalRunner(ModalService, BackupPassphraseService, BackupPassphraseStore, b2Config);
            // Awaited before the interval is stopped and the passphrase cleared, because the
            // backup needs the unlocked passphrase.
            await backupModal
                .RunVisibleBackupAsync(CloudBackupTrigger.LogOut)
                .ConfigureAwait(true);
            await Shell.RefreshBackupStatusAsync(b2Config).ConfigureAwait(true);
        }

        // Awaiting the stop, rather than calling StopCloudBackupInterval, keeps an interval backup
        // already in flight from running after Clear below.
        await StopCloudBackupIntervalAsync().ConfigureAwait(true);
        BackupPassphraseService.Clear();
        NotifyBackupPassphraseStateChanged();

        SessionManager.Logout();

        // Leaving a demo session also leaves demo mode; refresh the indicators.
        if (wasDemo)
        {
            // Demo mode is exited only after SessionManager.Logout, using the flag captured at the
            // start, because AppConfig.IsDemoMode may change once the session ends.
            AppConfig.ExitDemoMode();
            NotifyDemoModeStateChanged();
        }

        NavigateToLogin();
    }

    /// <summary>
    /// Clears the current full-screen view, shows the shell, lands on CheckInViewModel.
    /// </summary>
    public void NavigateToCheckIn(string role)
    {
        // A blank role is rejected before any state changes, so a failed call leaves the current
        // screen untouched.
        if (string.IsNullOrWhiteSpace(role))
        {
            throw new ArgumentException(
                "Role name must be provided when navigating to the check-in shell.",
                nameof(role));
        }

        // The role is set before the first tab is created so tabs built in this session see it.
        _sessionTabs.SetSessionRole(role);
        var checkIn = _sessionTabs.GetOrCreate<CheckInViewModel>(ShellTab.CheckIn);
        ActiveTab = checkIn;
        IsShellVisible = true;
        NavigateTo(null);

        var b2Config = B2BackupConfigProvider.Resolve();
        // Not awaited: the shell appears immediately and its header fills in when initialisation
        // finishes.
        Shell.InitialiseAsync(role, b2Config);
        NotifyDemoModeStateChanged();
        if (!AppConfig.IsDemoMode)
        {
            StartCloudBackupInterval();
            // Fire-and-forget catch-up backup. It returns at once when there are no unsaved
            // changes to back up.
            RunPostAuthCloudBackupCatchUpAsync(b2Config);
            // Exact, case-sensitive match on the role name.
            if (string.Equals(role, "Admin", StringComparison.Ordinal))
            {
                // Refresh the admin backup state now that the session is open.
                _sessionTabs.GetOrCreate<AdminViewModel>(ShellTab.Admin)
                    .DataBackup.NotifySessionStateChanged();
            }
        }
        // Runs last so the prompts appear over an already visible shell and the What's New check
        // sees IsShellVisible true.
        RunPostLoginPromptsInBackground();
    }

    /// <summary>
    /// Deck scanner login — does NOT show the shell.
    /// </summary>
    public void NavigateToDeckScan(string role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            throw new ArgumentException(
                "Role name must be provided when navigating to the deck-scan shell.",
                nameof(role));
        }

        // Deck sessions have no shell, so tabs are torn down and idle-logout monitoring is
        // detached instead of attached.
        IsShellVisible = false;
        ActiveTab = null;
        TeardownSessionTabs();
        DetachIdleTimeout();
        NavigateTo(new DeckScanViewModel(this, role));
        var b2Config = B2BackupConfigProvider.Resolve();
        NotifyDemoModeStateChanged();
        if (!AppConfig.IsDemoMode)
        {
            StartCloudBackupInterval();
            RunPostAuthCloudBackupCatchUpAsync(b2Config);
        }

        // The update and newer-backup gate can still appear here, but
        // RunWhatsNewPromptIfNeededAsync returns early for deck sessions.
        RunPostLoginPromptsInBackground();
    }

    /// <summary>
    /// Starts the post-login startup gate + What's New prompt (fire-and-forget; never awaited by
    /// the caller). At most one pipeline runs at a time (<c>Interlocked</c>).
    /// </summary>
    private void RunPostLoginPromptsInBackground()
    {
        if (!SessionManager.IsLoggedIn)
        {
            return;
        }

        // Atomically moves the flag from 0 to 1. When it was already 1, this call is dropped, not
        // queued; a second login during a running pipeline gets no prompts of its own.
        if (Interlocked.CompareExchange(ref _postLoginPromptsRunning, 1, 0) != 0)
        {
            return;
        }

        _ = RunPostLoginPromptsAsync();
    }

    private async Task RunPostLoginPromptsAsync()
    {
        try
        {
            // Login state is checked again after each await, because the user can log out or time
            // out while a modal or network call is pending.
            if (!SessionManager.IsLoggedIn)
            {
                return;
            }

            var gateOptions = await BuildPostLoginStartupGateOptionsAsync().ConfigureAwait(true);
            if (!SessionManager.IsLoggedIn)
            {
                return;
            }

            if (gateOptions != null)
            {
                var gate = new UpdateAvailableViewModel(UpdateService, ModalService, gateOptions);
                ModalService.ShowUpdateAvailable(gate);
                // Not awaited here. Completion is observed through GateClosedTask, which reports
                // how the gate was closed.
                gate.RunGateAsync();
                var gateOutcome = await gate.GateClosedTask.ConfigureAwait(true);
                if (!SessionManager.IsLoggedIn)
                {
                    return;
                }

                // A pending restart skips What's New, since the app is about to relaunch on
                // another build.
                if (gateOutcome == UpdateGateCloseOutcome.RestartPending)
                {
                    return;
                }
            }

            await RunWhatsNewPromptIfNeededAsync().ConfigureAwait(true);
        }
        catch
        {
            // Prompts are advisory; never block shell use, logout, or later logins on failure.
        }
        finally
        {
            Interlocked.Exchange(ref _postLoginPromptsRunning, 0);
        }
    }

    /// <summary>
    /// Checks for a newer cloud backup and the installed-update feed (bounded wait), then builds
    /// options for one combined modal when either is actionable. Returns null when nothing needs a prompt.
    /// </summary>
    private async Task<PostLoginStartupGateOptions?> BuildPostLoginStartupGateOptionsAsync()
    {
        // Demo mode skips backup detection, so b2Config stays null in the returned options.
        BackupEntry? newerEntry = null;
        B2BackupConfig? b2Config = null;
        Task<NewerCloudBackupDetectionResult>? newerBackupTask = null;
        if (!AppConfig.IsDemoMode)
        {
            b2Config = B2BackupConfigProvider.Resolve();
            var detector = new NewerCloudBackupDetector();
            // Started before the update check and not awaited until later, so both network calls
            // run at the same time.
            newerBackupTask = detector.DetectAsync(b2Config);
        }

        UpdateInfo? availableUpdate = null;
        if (UpdateService.IsPackagedInstall)
        {
            var updateCheckTask = UpdateService.CheckForUpdatesAsync();
            var capTask = Task.Delay(UpdateFeedCheckCap);
            // Example: a feed reply after 3 seconds wins and its result is read. A feed still
            // silent at 15 seconds loses to the delay, leaving availableUpdate null.
            if (await Task.WhenAny(updateCheckTask, capTask).ConfigureAwait(true) == updateCheckTask)
            {
                try
                {
                    availableUpdate = await updateCheckTask.ConfigureAwait(true);
                }
                catch
                {
                    // Silent — update awareness must never block use.
                }
            }
        }

        if (newerBackupTask != null)
        {
            try
            {
                // Awaited without a time cap. Only a Prompt result contributes an entry; every
                // other kind behaves like no newer backup.
                var backupResult = await newerBackupTask.ConfigureAwait(true);
                if (backupResult.Kind == NewerCloudBackupDetectionKind.Prompt)
                {
                    newerEntry = backupResult.Entry;
                }
            }
            catch
            {
                // Offline / malformed listing — straight to normal login.
            }
        }

        // Null tells RunPostLoginPromptsAsync to skip the gate and go straight to What's New.
        if (availableUpdate is null && newerEntry is null)
        {
            return null;
        }

        return new PostLoginStartupGateOptions(
            availableUpdate,
            newerEntry,
            b2Config,
            RequestApplicationShutdown);
    }

    /// <summary>
    /// Runs once per running build after login. When "Keep always on" is true, shows the
    /// What's New prompt; the build is then recorded as seen.
    /// </summary>
    private async Task RunWhatsNewPromptIfNeededAsync()
    {
        try
        {
            if (!SessionManager.IsLoggedIn || SessionManager.IsDeck || !IsShellVisible)
            {
                return;
            }

            // The exact display version is compared ordinally, so any change to the displayed
            // build string counts as a new build.
            var currentExact = AppVersionProvider.Display;
            var state = MachineLocalState.Load();
            if (string.Equals(state.LastSeenVersion, currentExact, StringComparison.Ordinal))
            {
                return;
            }

            // With "Keep always on" false, no modal is shown but the build is still recorded as
            // seen below.
            var choice = WhatsNewPromptModalChoice.NoThanks;
            if (state.AlwaysShowWhatsNew)
            {
                var whatsNewService = new WhatsNewService();
                WhatsNewPromptModalViewModel display;
                WhatsNewNote? note;
                // Falls back to a generic prompt when no note exists for this version or its
                // summary is blank.
                if (whatsNewService.TryGetNoteForVersion(
                        AppVersionProvider.Parsed, out note) &&
                    note?.Summary != null &&
                    !string.IsNullOrWhiteSpace(note.Summary))
                {
                    display = new WhatsNewPromptModalViewModel(
                        note.DisplayVersion, note.Summary);
                }
                else
                {
                    display = new WhatsNewPromptModalViewModel();
                }

                try
                {
                    choice = await ModalService.WaitForWhatsNewPromptChoiceAsync(
                        display, CancellationToken.None).ConfigureAwait(true);
                }
                finally
                {
                    // Hides the prompt on the UI thread whether the wait completed or threw.
                    await Dispatcher.UIThread.InvokeAsync(
                        () => ModalService.HideWhatsNewPrompt());
                }
            }

            // Leaving the version unrecorded after a logout makes the prompt eligible again at the
            // next login.
            if (!SessionManager.IsLoggedIn)
            {
                return;
            }

            MachineLocalState.AdvanceWhatsNewVersion(currentExact);
            // Creates the Help tab if needed so its What's New panel reflects the newly recorded
            // version.
            _sessionTabs.GetOrCreate<HelpViewModel>(ShellTab.Help)
                .WhatsNew.RefreshVersionState();

            if (choice == WhatsNewPromptModalChoice.ShowMe)
            {
                await Dispatcher.UIThread.InvokeAsync(NavigateToHelpWhatsNew);
            }
        }
        catch
        {
            // Notes/state read failures are non-blocking; login and shell already succeeded.
        }
    }

    private void NavigateToCheckInTab()
    {
        var checkIn = CheckInViewModel;
        if (checkIn != null)
        {
            ActiveTab = checkIn;
        }
    }

    private void TeardownSessionTabs()
    {
        // Raises change notifications for the tab accessors so bindings drop instances the
        // registry no longer holds.
        _sessionTabs.Clear();
        this.RaisePropertyChanged(nameof(CheckInViewModel));
        this.RaisePropertyChanged(nameof(AdminViewModel));
        this.RaisePropertyChanged(nameof(HouseholdsViewModel));
        this.RaisePropertyChanged(nameof(ReportsViewModel));
        this.RaisePropertyChanged(nameof(ServiceHistoryViewModel));
        this.RaisePropertyChanged(nameof(HelpViewModel));
    }

    /// <summary>
    /// Gives collaborators in the assembly the same create-on-demand access the navigation commands
    /// use.
    /// </summary>
    internal T GetSessionTab<T>(ShellTab tab) where T : ViewModelBase
    {
        return _sessionTabs.GetOrCreate<T>(tab);
    }

    /// <summary>
    /// Starts the automatic cloud backup interval timer. Skips in demo mode.
    /// Does not run an immediate catch-up on login.
    /// </summary>
    public void StartCloudBackupInterval()
    {
        if (AppConfig.IsDemoMode)
        {
            return;
        }

        var b2Config = B2BackupConfigProvider.Resolve();
        // The refresh callback lets each interval run update the shell's backup status.
        _backupIntervalService ??= new CloudBackupIntervalService(
            BackupPassphraseService,
            BackupPassphraseStore,
            b2Config,
            () => Shell.RefreshBackupStatusAsync(b2Config));
        _backupIntervalService.Start();
    }

    public void StopCloudBackupInterval()
    {
        _backupIntervalService?.Stop();
    }

    /// <summary>
    /// Stops the interval timer and awaits its shutdown before logout clears passphrase state.
    /// </summary>
    public async Task StopCloudBackupIntervalAsync()
    {
        if (_backupIntervalService != null)
        {
            await _backupIntervalService.StopAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Raised when admin saves (or turns off) the idle-logout setting, via
    /// <see cref="NotifyIdleTimeoutSettingsChanged"/>.
    /// </summary>
    public event EventHandler? IdleTimeoutSettingsChanged;

    public void NotifyIdleTimeoutSettingsChanged() =>
        IdleTimeoutSettingsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Attaches idle-logout monitoring to the desktop window. Detaches instead in demo mode or
    /// when the idle timeout is not active.
    /// </summary>
    public void AttachIdleTimeout(Avalonia.Controls.Window window)
    {
        // Demo mode or a disabled timeout detaches any existing monitor, so a settings change can
        // turn monitoring off on the next attach.
        if (AppConfig.IsDemoMode || !MachineLocalState.IsIdleTimeoutActive())
        {
            DetachIdleTimeout();
            return;
        }

        // The previous monitor is disposed before replacement so two monitors never watch the same
        // window.
        _idleTimeoutService?.Dispose();
        // Idle expiry runs the full LogOutAsync path, including the routine backup on logout.
        _idleTimeoutService = new IdleTimeoutService(LogOutAsync);
        _idleTimeoutService.Start(window);
    }

    public void DetachIdleTimeout()
    {
        _idleTimeoutService?.Stop();
    }

    private async Task RunPostAuthCloudBackupCatchUpAsync(B2BackupConfig b2Config)
    {
        // Skips the network entirely when nothing has changed since the last backup.
        if (AppConfig.IsDemoMode || !CloudBackupDirtyTracker.IsDirty())
        {
            return;
        }

        // ConfigureAwait(false) lets the continuation, including the status refresh, run off the
        // UI context.
        await CloudBackupCoordinator
            .TryRunAutomaticBackupAsync(
                BackupPassphraseService,
                BackupPassphraseStore,
                b2Config,
                CloudBackupTrigger.StartupPostAuth)
            .ConfigureAwait(false);

        await Shell.RefreshBackupStatusAsync(b2Config).ConfigureAwait(false);
    }

    /// <summary>
    /// All modal helpers below follow one pattern: show, await the view model's Completion, then
    /// hide in finally so the overlay closes even if the completion faults.
    /// </summary>
    public async Task<HouseholdMember?> OpenMemberEditorAsync(
        HouseholdMemberEditorViewModel editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ModalService.ShowMemberEditor(editor);
        try
        {
            return await editor.Completion.ConfigureAwait(true);
        }
        finally
        {
            ModalService.HideMemberEditor();
        }
    }

    public async Task<bool> OpenAddAppointmentAsync()
    {
        var modal = AddAppointmentModalViewModel.Create(this);
        ModalService.ShowAddAppointment(modal);
        // Activated after showing and deactivated before hiding, so the modal's activation-scoped
        // subscriptions live only while it is on screen.
        modal.Activator.Activate();
        try
        {
            return await modal.Completion.ConfigureAwait(true);
        }
        finally
        {
            modal.Activator.Deactivate();
            ModalService.HideAddAppointment();
        }
    }

    public async Task<bool> OpenCompleteAppointmentAsync(int serviceEventId)
    {
        var modal = CompleteAppointmentModalViewModel.Create(this, serviceEventId);
        ModalService.ShowCompleteAppointment(modal);
        modal.Activator.Activate();
        try
        {
            return await modal.Completion.ConfigureAwait(true);
        }
        finally
        {
            modal.Activator.Deactivate();
            ModalService.HideCompleteAppointment();
        }
    }

    /// <summary>
    /// Creates the check-in modal for the given household and member, with the same show, activate,
    /// await and hide sequence.
    /// </summary>
    public async Task<bool> OpenCheckInAsync(int householdId, int preselectedMemberId)
    {
        var modal = CheckInModalViewModel.Create(this, householdId, preselectedMemberId);
        ModalService.ShowCheckIn(modal);
        modal.Activator.Activate();
        try
        {
            return await modal.Completion.ConfigureAwait(true);
        }
        finally
        {
            modal.Activator.Deactivate();
            ModalService.HideCheckIn();
        }
    }

    public async Task<bool> OpenCancelAppointmentAsync(int serviceEventId)
    {
        var modal = CancelAppointmentModalViewModel.Create(this, serviceEventId);
        ModalService.ShowCancelAppointment(modal);
        modal.Activator.Activate();
        try
        {
            return await modal.Completion.ConfigureAwait(true);
        }
        finally
        {
            modal.Activator.Deactivate();
            ModalService.HideCancelAppointment();
        }
    }

    public async Task<bool> OpenServiceEventEditorAsync(ServiceEventEditorState state)
    {
        // Rejects a null state before any overlay is shown.
        ArgumentNullException.ThrowIfNull(state);
        var editor = ServiceEventEditorModalViewModel.FromState(this, state);
        ModalService.ShowServiceEventEditor(editor);
        editor.Activator.Activate();
        try
        {
            return await editor.Completion.ConfigureAwait(true);
        }
        finally
        {
            editor.Activator.Deactivate();
            ModalService.HideServiceEventEditor();
        }
    }

    public async Task<bool> OpenServiceEventEditorForCreateWithMemberSearchAsync()
    {
        var editor = ServiceEventEditorModalViewModel.ForCreateWithMemberSearch(this);
        ModalService.ShowServiceEventEditor(editor);
        editor.Activator.Activate();
        try
        {
            return await editor.Completion.ConfigureAwait(true);
        }
        finally
        {
            editor.Activator.Deactivate();
            ModalService.HideServiceEventEditor();
        }
    }

    /// <summary>
    /// Adapter giving OpenProfileCommand a Task-returning delegate over the shared open logic.
    /// </summary>
    private Task OpenProfileAsync(int householdId)
    {
        return OpenProfileCoreAsync(householdId);
    }

    private async Task OpenProfileCoreAsync(int householdId)
    {
        var profile = HouseholdProfileViewModel.ForEdit(this, householdId);
        // Recorded before the modal is shown so a concurrent NavigateToHouseholdProfile queues
        // behind it.
        _openHouseholdProfile = profile;
        ModalService.ShowHouseholdProfile(profile);
        profile.Activator.Activate();
        try
        {
            var profileSaved = await profile.Completion.ConfigureAwait(true);
            if (profileSaved)
            {
                // The households list is refreshed after a save, creating that tab if it does not
                // exist yet.
                await _sessionTabs.GetOrCreate<HouseholdsViewModel>(ShellTab.Households).RefreshAsync().ConfigureAwait(true);
            }
        }
        finally
        {
            profile.Activator.Deactivate();
            _openHouseholdProfile = null;
            // Closes every overlay a profile can spawn, then drains the queue. A cancellation
            // requested by NavigateToHouseholdProfile therefore leads straight to the queued
            // profile.
            ModalService.HideHouseholdProfile();
            ModalService.HideUnsavedChanges();
            ModalService.HideMemberEditor();
            ModalService.HideAddressDuplicate();
            ModalService.HideMemberDuplicate();
            TryOpenPendingHouseholdProfile();
        }
    }

    private async Task OpenNewHouseholdAsync()
    {
        var profile = HouseholdProfileViewModel.ForNew(this);
        _openHouseholdProfile = profile;
        ModalService.ShowNewHousehold(profile);
        profile.Activator.Activate();
        try
        {
            // A created household is added to the households list if that tab is already open.
            if (await profile.Completion.ConfigureAwait(true) && HouseholdsViewModel is { } households)
            {
                await households.RefreshAsync().ConfigureAwait(true);
            }
        }
        finally
        {
            profile.Activator.Deactivate();
            _openHouseholdProfile = null;
            ModalService.HideNewHousehold();
            ModalService.HideUnsavedChanges();
            ModalService.HideMemberEditor();
            ModalService.HideAddressDuplicate();
            ModalService.HideMemberDuplicate();
            TryOpenPendingHouseholdProfile();
        }
    }

    private void TryOpenPendingHouseholdProfile()
    {
        if (_pendingHouseholdProfileId is not { } householdId)
        {
            return;
        }

        // The queued id is cleared before opening so the finally block of the new profile does not
        // reopen it.
        _pendingHouseholdProfileId = null;
        _ = OpenProfileCoreAsync(householdId);
    }

    /// <summary>
    /// Shuts the application down. When a restore request is pending on a packaged install,
    /// first starts Velopack's launcher as a sanctioned relaunch so the restore can be applied
    /// on the next start.
    /// </summary>
    public void RequestApplicationShutdown()
    {
        // Posted to the UI thread so the gate, which receives this as a callback, can call it from
        // any context.
        Dispatcher.UIThread.Post(() =>
        {
            // The relaunch is attempted only for packaged installs that have a restore request
            // waiting.
            if (PendingRestoreRequest.Exists() && UpdateService.IsPackagedInstall)
            {
                try
                {
                    // Passes this process's id and a relaunch argument to the Velopack launcher
                    // located for the current install.
                    UpdateExe.Start(VelopackLocator.Current, (uint)Environment.ProcessId, new[] { "--pantrydesk-sanctioned-relaunch" });
                }
                catch (Exception)
                {
                    // Shut down anyway; the preserved request remains for the next start.
                }
            }

            // Outside a classic desktop lifetime nothing is shut down.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        });
    }
}
