/*
 * Backs a developer options modal with three groups of actions. One toggles pre-release updates,
 * one sends test events to the crash reporting service, and one raises a deliberate test crash
 * after a confirm step. The update flag is loaded from machine-local state at construction without
 * being saved; each later change is saved, applied to UpdateService and reported in a status line,
 * and on failure the toggle is flipped back. Test events are sent only when SentryMonitoring is
 * active, and they are flushed on a background thread before the status is shown. The crash needs
 * TriggerTestCrashCommand to show a confirmation, then ConfirmTestCrashCommand to hide it and
 * throw on the UI thread.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.Services;
using PantryDeskCore.Configuration;
using PantryDeskCore.Security;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class DeveloperOptionsViewModel: ViewModelBase
{
    /// <summary>
    /// Text for the scrub test; it carries made-up personal details so the received event can be
    /// checked for redaction.
    /// </summary>
    private const string PiiScrubTestMessage =
        "PII scrub test: address=123 Fake St phone=(555) 123-4567 email=fake@example.com " +
        "url=https://api.geoapify.com/v1/geocode/autocomplete?address=123%20Fake%20St";

    private readonly OverlayModalService _modalService;
    private readonly UpdateService _updateService;

    private bool _devChannelUpdatesEnabled;
    private string _devChannelUpdatesStatusMessage = string.Empty;
    private bool _devChannelUpdatesStatusIsSuccess;
    private bool _isTestCrashConfirmVisible;
    private string _sentryTestStatusMessage = string.Empty;
    private bool _sentryTestStatusIsSuccess;

    public DeveloperOptionsViewModel(
        UpdateService updateService,
        OverlayModalService modalService)
    {
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));

        // Closing goes through the shared modal service rather than any state held here.
        CloseCommand = ReactiveCommand.Create(_modalService.HideDeveloperOptions);
        SendTestEventCommand = ReactiveCommand.CreateFromTask(SendTestEventAsync);
        TestPiiScrubbingCommand = ReactiveCommand.CreateFromTask(SendPiiScrubTestEventAsync);
        TriggerTestCrashCommand = ReactiveCommand.Create(ShowTestCrashConfirm);
        ConfirmTestCrashCommand = ReactiveCommand.Create(ConfirmTestCrash);
        CancelTestCrashCommand = ReactiveCommand.Create(HideTestCrashConfirm);

        LoadDevChannelUpdates();
    }

    /// <summary>
    /// A new value is saved at once through PersistDevChannelUpdates, which may put the old value
    /// back; setting the current value again does nothing.
    /// </summary>
    public bool DevChannelUpdatesEnabled
    {
        get => _devChannelUpdatesEnabled;
        set
        {
            if (_devChannelUpdatesEnabled == value)
                return;

            this.RaiseAndSetIfChanged(ref _devChannelUpdatesEnabled, value);
            PersistDevChannelUpdates(value);
        }
    }

    public string DevChannelUpdatesStatusMessage
    {
        get => _devChannelUpdatesStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _devChannelUpdatesStatusMessage, value);
    }

    public bool DevChannelUpdatesStatusIsSuccess
    {
        get => _devChannelUpdatesStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _devChannelUpdatesStatusIsSuccess, value);
    }

    public bool IsTestCrashConfirmVisible
    {
        get => _isTestCrashConfirmVisible;
        private set => this.RaiseAndSetIfChanged(ref _isTestCrashConfirmVisible, value);
    }

    public string SentryTestStatusMessage
    {
        get => _sentryTestStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _sentryTestStatusMessage, value);
    }

    public bool SentryTestStatusIsSuccess
    {
        get => _sentryTestStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _sentryTestStatusIsSuccess, value);
    }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public ReactiveCommand<Unit, Unit> SendTestEventCommand { get; }

    public ReactiveCommand<Unit, Unit> TestPiiScrubbingCommand { get; }

    public ReactiveCommand<Unit, Unit> TriggerTestCrashCommand { get; }

    public ReactiveCommand<Unit, Unit> ConfirmTestCrashCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelTestCrashCommand { get; }

    /// <summary>
    /// Writes the backing field and raises the change by hand instead of going through the setter.
    /// The loaded value is shown without being saved again and without an Admin check. If loading
    /// throws, the toggle stays false and the error goes to the status line.
    /// </summary>
    private void LoadDevChannelUpdates()
    {
        try
        {
            _devChannelUpdatesEnabled = MachineLocalState.Load().DevChannelUpdatesEnabled;
            this.RaisePropertyChanged(nameof(DevChannelUpdatesEnabled));
        }
        catch (Exception ex)
        {
            SetDevChannelUpdatesStatus($"Could not load update channel settings: {ex.Message}", success: false);
        }
    }

    /// <summary>
    /// Requires Admin, then saves the flag and switches UpdateService to the matching channel. Each
    /// failure branch sets the field to the opposite of enabled and raises the change, so a bound
    /// toggle springs back, then reports why.
    /// </summary>
    private void PersistDevChannelUpdates(bool enabled)
    {
        try
        {
            PermissionChecker.RequireAdmin();
            MachineLocalState.SetDevChannelUpdatesEnabled(enabled);
            _updateService.ReconfigureChannel(enabled);

            SetDevChannelUpdatesStatus(
                enabled
                    ? "Pre-release updates enabled. The next update check will use the dev channel."
                    : "Pre-release updates disabled. The next update check will use the stable channel.",
                success: true);
        }
        catch (UnauthorizedAccessException)
        {
            _devChannelUpdatesEnabled = !enabled;
            this.RaisePropertyChanged(nameof(DevChannelUpdatesEnabled));
            SetDevChannelUpdatesStatus("This action requires Admin privileges.", success: false);
        }
        catch (Exception ex)
        {
            _devChannelUpdatesEnabled = !enabled;
            this.RaisePropertyChanged(nameof(DevChannelUpdatesEnabled));
            SetDevChannelUpdatesStatus($"Could not save update channel settings: {ex.Message}", success: false);
        }
    }

    /// <summary>
    /// When crash reporting is off, this only sets a message. Otherwise it captures a message and
    /// waits for Flush on a pool thread so the UI stays responsive. ConfigureAwait(true) resumes on
    /// the captured context before the bound status is set.
    /// </summary>
    private async Task SendTestEventAsync()
    {
        if (!SentryMonitoring.IsActive)
        {
            SetSentryTestStatus("Crash reporting is not active in this build.", success: false);
            return;
        }

        SentryMonitoring.CaptureMessage("PantryDesk developer test event");
        await Task.Run(SentryMonitoring.Flush).ConfigureAwait(true);
        SetSentryTestStatus("Test event sent — check Sentry.", success: true);
    }

    /// <summary>
    /// Same flow as SendTestEventAsync, but it sends PiiScrubTestMessage so redaction can be
    /// checked on the received event.
    /// </summary>
    private async Task SendPiiScrubTestEventAsync()
    {
        if (!SentryMonitoring.IsActive)
        {
            SetSentryTestStatus("Crash reporting is not active in this build.", success: false);
            return;
        }

        SentryMonitoring.CaptureMessage(PiiScrubTestMessage);
        await Task.Run(SentryMonitoring.Flush).ConfigureAwait(true);
        SetSentryTestStatus(
            "PII test event sent — check Sentry and confirm the address, phone, and email are redacted.",
            success: true);
    }

    private void ShowTestCrashConfirm() => IsTestCrashConfirmVisible = true;

    private void HideTestCrashConfirm() => IsTestCrashConfirmVisible = false;

    private void ConfirmTestCrash()
    {
        // Hiding first means the confirmation closes whether or not a crash follows.
        HideTestCrashConfirm();

        if (!SentryMonitoring.IsActive)
        {
            SetSentryTestStatus(
                "Crash reporting isn't active in this build — a test crash wouldn't be captured.",
                success: false);
            return;
        }

        // Called before the throw is posted, so the marker is already set when the crash is
        // captured.
        SentryMonitoring.MarkNextCaptureAsTestEvent();

        // Run on the UI thread, like a normal unhandled exception.
        Dispatcher.UIThread.Post(static () =>
            throw new InvalidOperationException(
                "PantryDesk Sentry test crash (developer-initiated)."));
    }

    /// <summary>
    /// Message and success flag are always set together so the view can colour the status to match.
    /// </summary>
    private void SetDevChannelUpdatesStatus(string message, bool success)
    {
        DevChannelUpdatesStatusMessage = message;
        DevChannelUpdatesStatusIsSuccess = success;
    }

    private void SetSentryTestStatus(string message, bool success)
    {
        SentryTestStatusMessage = message;
        SentryTestStatusIsSuccess = success;
    }
}
