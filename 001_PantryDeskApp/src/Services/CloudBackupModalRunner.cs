/*
 * Drives a cloud backup through the orchestrator while a backup modal stays on screen, or runs one
 * attempt at shutdown with no modal. The visible path shows the modal first, then loops over
 * bounded orchestrator runs. It maps each outcome to a held result title and only loops again when
 * the user picks Retry on a non-terminal failure. View-model and modal-service calls go through
 * Dispatcher.UIThread, while waits and orchestration continue off the UI context via
 * ConfigureAwait(false). The shutdown path uses the same orchestrator with a linked token that
 * cancels after the shutdown timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Backup;

namespace PantryDeskApp.Services;

/// <summary>
/// Runs a cloud backup with the backup modal
/// (<see cref="CloudBackupModalViewModel"/>) visible, showing progress,
/// the outcome and, for retryable failures, a Retry choice.
/// </summary>
public sealed class CloudBackupModalRunner
{
    /// <summary>
    /// How long a result title stays up when the user makes no choice.
    /// </summary>
    private static readonly TimeSpan ResultHold = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Minimum time the progress state shows before a success or up-to-date title, so a fast run
    /// does not just flash the modal.
    /// </summary>
    private static readonly TimeSpan ProgressFloor = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Attempts per orchestrator run; a Retry starts a fresh run with the same bound.
    /// </summary>
    private const int MaxAttempts = 3;
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(8);

    private readonly OverlayModalService _modalService;
    private readonly CloudBackupOrchestrator _orchestrator;

    public CloudBackupModalRunner(
        OverlayModalService modalService,
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore passphraseStore,
        B2BackupConfig b2Config)
    {
        _modalService = modalService;
        // The runner builds and owns its orchestrator from the injected services, so both entry
        // points share one instance.
        _orchestrator = new CloudBackupOrchestrator(
            passphraseService, passphraseStore, b2Config);
    }

    /// <summary>
    /// Runs the backup with the modal visible. The result is held for
    /// <see cref="ResultHold"/> ("Backup complete" / "Already up to date"
    /// / "Backup canceled — will retry later" / the failure message).
    /// A deferred run closes the modal silently. A non-terminal failure
    /// offers Retry, which starts a fresh bounded run against the still
    /// visible modal. The modal is hidden when the run ends.
    /// </summary>
    public async Task<CloudBackupRunOutcome> RunVisibleBackupAsync(
        CloudBackupTrigger trigger,
        CancellationToken cancellationToken = default)
    {
        // One view model per call, reused across Retry loops.
        var vm = new CloudBackupModalViewModel();
        // Start of the current progress display for the progress floor; reset before each retry.
        DateTime progressStarted = DateTime.UtcNow;

        // The modal is shown before the try, so the finally's hide only runs for a call that
        // reached the try.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            vm.ShowProgress(null);
            _modalService.ShowCloudBackup(vm);
        });

        try
        {
            while (true)
            {
                CloudBackupRunOutcome outcome;
                try
                {
                    outcome = await _orchestrator.RunWithRetriesAsync(
                            trigger,
                            MaxAttempts,
                            cancellationToken: cancellationToken,
                            onAttemptStartingAsync: async (attempt, maxAttempts) =>
                            {
                                // For example, attempt 1 shows "Backing up…" and attempt 2 of 3
                                // shows "Retrying… (2/3)".
                                string status = attempt == 1
                                    ? "Backing up…"
                                    : $"Retrying… ({attempt}/{maxAttempts})";
                                await Dispatcher.UIThread.InvokeAsync(
                                    () => vm.ShowProgress(status));
                            })
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the caller's token becomes a canceled outcome instead of
                    // an exception; the progress floor is not applied here.
                    await ShowResultAndHoldAsync(
                        vm,
                        "Backup canceled — will retry later")
                        .ConfigureAwait(false);
                    return CloudBackupRunOutcome.Canceled();
                }

                // Checked before IsSuccess so this result always gets its own title.
                if (outcome.Result == CloudBackupRunResult.AlreadyUpToDate)
                {
                    await EnsureProgressFloorAsync(progressStarted).ConfigureAwait(false);
                    await ShowResultAndHoldAsync(vm, "Already up to date")
                        .ConfigureAwait(false);
                    return outcome;
                }

                if (outcome.IsSuccess)
                {
                    await EnsureProgressFloorAsync(progressStarted).ConfigureAwait(false);
                    await ShowResultAndHoldAsync(vm, "Backup complete")
                        .ConfigureAwait(false);
                    return outcome;
                }

                // A deferred run closes silently, without a result modal.
                if (outcome.Result == CloudBackupRunResult.Terminal396Deferred)
                {
                    await HideAsync().ConfigureAwait(false);
                    return outcome;
                }

                if (outcome.IsTerminalFailure)
                {
                    // Falls back to "Backup failed" when the message is null, empty or whitespace;
                    // no Retry is offered for terminal failures.
                    string message = string.IsNullOrWhiteSpace(outcome.UserMessage)
                        ? "Backup failed"
                        : outcome.UserMessage!;
                    await ShowResultAndHoldAsync(vm, message).ConfigureAwait(false);
                    return outcome;
                }

                // Whatever reaches here is a non-terminal failure: Retry is offered, and true
                // comes back only if the user picks it within ResultHold.
                bool retry = await ShowResultAndHoldAsync(
                        vm,
                        "Backup failed",
                        showRetry: true)
                    .ConfigureAwait(false);
                if (!retry)
                {
                    // The hold elapsed or another choice was made, so the failed outcome is
                    // returned.
                    return outcome;
                }

                // Gives the next run's progress state its own minimum display time.
                progressStarted = DateTime.UtcNow;
            }
        }
        finally
        {
            // Hides on every exit path, including exceptions other than cancellation.
            await HideAsync().ConfigureAwait(false);
        }
    }

    // Exactly one backup attempt bounded by the shutdown timeout, with no
    // modal. A timeout or cancellation is reported as a transient error.
    public async Task<CloudBackupRunOutcome> TryShutdownBackupOnceAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancels when either the caller's token fires or the timeout elapses.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        timeoutCts.CancelAfter(ShutdownTimeout);

        try
        {
            return await _orchestrator.RunAsync(
                    CloudBackupTrigger.Manual,
                    timeoutCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and the timeout both land here and look the same to the caller.
            return new CloudBackupRunOutcome
            {
                Result = CloudBackupRunResult.Failed,
                IsTransientFailure = true
            };
        }
    }

    /// <summary>
    /// Shows the title, then waits for whichever comes first: ResultHold elapsing or a choice
    /// raised by the view model.
    /// </summary>
    private async Task<bool> ShowResultAndHoldAsync(
        CloudBackupModalViewModel vm,
        string title,
        bool showRetry = false)
    {
        await Dispatcher.UIThread.InvokeAsync(() => vm.ShowResult(title, showRetry));

        using var cts = new CancellationTokenSource();
        // RunContinuationsAsynchronously stops the awaiting code from running inline on the thread
        // that raises ChoiceRequested.
        var actionTcs = new TaskCompletionSource<CloudBackupDialogChoice?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is a local function, so the same delegate can be removed in finally.
        vm.ChoiceRequested += OnChoiceRequested;
        try
        {
            if (ReferenceEquals(await Task.WhenAny(Task.Delay(ResultHold, cts.Token), actionTcs.Task).ConfigureAwait(false), actionTcs.Task))
            {
                // Hold cancels on the user's decision; the caller's
                // finally block hides the modal.
                cts.Cancel();
                // The task has already completed here, so reading Result does not block.
                return actionTcs.Task.Result == CloudBackupDialogChoice.Retry;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            vm.ChoiceRequested -= OnChoiceRequested;
        }

        // Reached when the hold elapses with no choice.
        return false;

        void OnChoiceRequested(CloudBackupDialogChoice choice)
            => actionTcs.TrySetResult(choice);
    }

    private async Task HideAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() => _modalService.HideCloudBackup());
    }

    /// <summary>
    /// For example, a run ending 150 ms after the start waits 250 ms more; one taking 400 ms or
    /// longer does not wait.
    /// </summary>
    private static async Task EnsureProgressFloorAsync(DateTime started)
    {
        TimeSpan elapsed = DateTime.UtcNow - started;
        if (elapsed < ProgressFloor)
        {
            await Task.Delay(ProgressFloor - elapsed).ConfigureAwait(false);
        }
    }
}
