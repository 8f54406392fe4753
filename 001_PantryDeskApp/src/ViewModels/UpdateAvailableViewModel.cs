/*
 * Runs the post-login gate that downloads an app update, a newer cloud backup, or both, before the
 * user continues. RunGateAsync picks the update-only, backup-only or combined path from the
 * options, and Phase moves from Checking through Downloading to Ready. Every change of Phase
 * re-raises the derived display properties. Callers await GateClosedTask, whose first outcome
 * wins: RestartPending once something is staged and shown ready, and ClosedNormally when nothing
 * is needed, the gate is dismissed or work is cancelled. One _downloadCts at a time, linked to a
 * five-minute timeout, lets CloseGate, SkipForNow and CancelActiveWork stop the current download.
 * OkCommand saves any staged restore and then applies the update or requests a restore-only
 * shutdown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PantryDeskApp.Services;
using PantryDeskCore.Security;
using ReactiveUI;
using System.Reactive;

namespace PantryDeskApp.ViewModels
{
    public sealed class UpdateAvailableViewModel : ViewModelBase
    {
        /// <summary>
        /// The skip button appears only after an update-only download has run this long.
        /// </summary>
        private static readonly TimeSpan SkipRevealDelay = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Each download is cancelled by a linked timeout token after five minutes, and its path
        /// then continues as for a failure.
        /// </summary>
        private static readonly TimeSpan DownloadFailOpenCap = TimeSpan.FromMinutes(5);

        private const string CombinedReadyMessage =
            "An update and newer data are ready. PantryDesk will restart once to apply both, then you'll sign in again.";

        private const string NewerBackupOnlyReadyMessage =
            "Newer data is available and will be applied. PantryDesk will restart, then you'll sign in again.";

        public string NewVersion { get; private set; } = string.Empty;

        private readonly UpdateService _updateService;
        private readonly OverlayModalService _modalService;
        private readonly PostLoginStartupGateOptions _options;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting GateClosedTask from running inline
        /// inside TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<UpdateGateCloseOutcome> _gateCloseTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private UpdateGatePhase _phase;
        private StartupGatePath _path;
        private bool _isDownloadingRestore;
        private int _downloadProgress;
        private bool _showSkipButton;
        private Velopack.UpdateInfo? _pendingUpdate;
        private PantryDeskCore.Backup.PendingRestoreRequest? _pendingRestoreRequest;
        private string? _restoreDownloadError;
        private bool _isFailureAcknowledgement;
        private string? _failureAcknowledgementMessage;
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Read after awaits that may resume off the UI thread, such as in
        /// RevealSkipAfterDelayAsync.
        /// </summary>
        private volatile bool _gateClosed;

        public UpdateAvailableViewModel(
            UpdateService updateService,
            OverlayModalService modalService,
            PostLoginStartupGateOptions options)
        {
            _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
            _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));
            _options = options ?? throw new ArgumentNullException(nameof(options));

            CurrentVersion = updateService.CurrentVersion ?? "unknown";
            OkCommand = ReactiveCommand.Create(ApplyAndRestart);
            SkipCommand = ReactiveCommand.Create(SkipForNow);
        }

        public Task<UpdateGateCloseOutcome> GateClosedTask => _gateCloseTcs.Task;

        public string CurrentVersion { get; }

        public UpdateGatePhase Phase
        {
            get => _phase;
            // Title, BodyMessage and the Is/Show flags are all computed from Phase, so each change
            // notifies them all.
            private set
            {
                this.RaiseAndSetIfChanged(ref _phase, value);
                this.RaisePropertyChanged(nameof(Title));
                this.RaisePropertyChanged(nameof(BodyMessage));
                this.RaisePropertyChanged(nameof(IsChecking));
                this.RaisePropertyChanged(nameof(IsDownloading));
                this.RaisePropertyChanged(nameof(IsReady));
                this.RaisePropertyChanged(nameof(ShowProgressBar));
                this.RaisePropertyChanged(nameof(IsProgressIndeterminate));
            }
        }

        /// <summary>
        /// On the backup-only path, a failure acknowledgement turns the ready title into "Download
        /// Failed".
        /// </summary>
        public string Title => Phase switch
        {
            UpdateGatePhase.Checking => "Preparing…",
            UpdateGatePhase.Downloading => _isDownloadingRestore ? "Downloading Backup" : "Downloading Update",
            UpdateGatePhase.Ready => _path switch
            {
                StartupGatePath.UpdateOnly => "Update Ready",
                StartupGatePath.NewerBackupOnly when _isFailureAcknowledgement => "Download Failed",
                StartupGatePath.NewerBackupOnly => "Newer Data Ready",
                StartupGatePath.Combined => "Restart Required",
                _ => "Update Ready"
            },
            _ => string.Empty
        };

        public string BodyMessage => Phase switch
        {
            UpdateGatePhase.Checking => "Preparing updates and data…",
            UpdateGatePhase.Downloading => DownloadStatusText,
            UpdateGatePhase.Ready => BuildReadyMessage(),
            _ => string.Empty
        };

        public string DownloadStatusText =>
            _isDownloadingRestore ? $"Downloading backup… {DownloadProgress}%" : $"Downloading update… {DownloadProgress}%";

        public bool IsChecking => Phase == UpdateGatePhase.Checking;

        public bool IsDownloading => Phase == UpdateGatePhase.Downloading;

        public bool IsReady => Phase == UpdateGatePhase.Ready;

        public bool ShowProgressBar => IsChecking || IsDownloading;

        public bool IsProgressIndeterminate => IsChecking;

        public int DownloadProgress
        {
            get => _downloadProgress;
            // DownloadStatusText and BodyMessage include the percentage, so they are re-raised
            // with each change.
            private set
            {
                this.RaiseAndSetIfChanged(ref _downloadProgress, value);
                this.RaisePropertyChanged(nameof(DownloadStatusText));
                this.RaisePropertyChanged(nameof(BodyMessage));
            }
        }

        public bool ShowSkipButton
        {
            get => _showSkipButton;
            private set => this.RaiseAndSetIfChanged(ref _showSkipButton, value);
        }

        public ReactiveCommand<Unit, Unit> OkCommand { get; }
        public ReactiveCommand<Unit, Unit> SkipCommand { get; }

        /// <summary>
        /// Checks run in order: an already closed gate or logged-out session signals ClosedNormally
        /// without hiding the modal; nothing to do closes the gate; both items take the combined
        /// path; otherwise a single path runs. The null-forgiving arguments rely on the options'
        /// Has flags. Any exception closes the gate normally.
        /// </summary>
        public async Task RunGateAsync()
        {
            Phase = UpdateGatePhase.Checking;

            try
            {
                if (_gateClosed || !SessionManager.IsLoggedIn)
                {
                    SignalGateClosed(UpdateGateCloseOutcome.ClosedNormally);
                    return;
                }

                if (!_options.HasAvailableUpdate && !_options.HasNewerBackup)
                {
                    CloseGate();
                    return;
                }

                if (_options.HasAvailableUpdate && _options.HasNewerBackup)
                {
                    await RunCombinedPathAsync(
                            _options.AvailableUpdate!,
                            _options.NewerBackupEntry!,
                            _options.B2Config!)
                        .ConfigureAwait(true);
                    return;
                }

                if (_options.HasAvailableUpdate)
                {
                    await RunUpdateOnlyPathAsync(_options.AvailableUpdate!).ConfigureAwait(true);
                    return;
                }

                await RunNewerBackupOnlyPathAsync(
                        _options.NewerBackupEntry!,
                        _options.B2Config!)
                    .ConfigureAwait(true);
            }
            catch
            {
                CloseGate();
            }
        }

        /// <summary>
        /// Marks the gate closed and cancels the download without hiding the modal; running paths
        /// see _gateClosed after their await and stop.
        /// </summary>
        public void CancelActiveWork()
        {
            _gateClosed = true;
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _downloadCts = null;
            SignalGateClosed(UpdateGateCloseOutcome.ClosedNormally);
        }

        private async Task RunUpdateOnlyPathAsync(Velopack.UpdateInfo update)
        {
            _path = StartupGatePath.UpdateOnly;
            var outcome = await RunUpdateDownloadPhaseAsync(update, allowSkip: true);
            // A failed download that neither reached Ready nor closed the gate now closes it.
            // After a cancellation with skip allowed, CloseGate has already run and this call
            // returns early.
            if (!outcome && !_gateClosed && Phase != UpdateGatePhase.Ready)
            {
                CloseGate();
            }
        }

        private async Task RunCombinedPathAsync(
            Velopack.UpdateInfo update,
            PantryDeskCore.Backup.BackupEntry newerBackupEntry,
            PantryDeskCore.Backup.B2BackupConfig b2Config)
        {
            _path = StartupGatePath.Combined;
            // Skip is not allowed here, so cancellation or timeout does not close the gate and the
            // path falls back to the backup alone.
            var updateOk = await RunUpdateDownloadPhaseAsync(update, allowSkip: false).ConfigureAwait(true);
            if (_gateClosed || !SessionManager.IsLoggedIn)
            {
                SignalGateClosed(UpdateGateCloseOutcome.ClosedNormally);
                return;
            }

            if (!updateOk)
            {
                // The backup-only path clears _pendingUpdate, so OK later takes the restore-only
                // shutdown branch.
                await RunNewerBackupOnlyPathAsync(newerBackupEntry, b2Config).ConfigureAwait(true);
                return;
            }

            var restoreRequest = await TryStageNewerBackupAsync(newerBackupEntry, b2Config).ConfigureAwait(true);
            if (_gateClosed || !SessionManager.IsLoggedIn)
            {
                SignalGateClosed(UpdateGateCloseOutcome.ClosedNormally);
                return;
            }

            if (restoreRequest != null)
            {
                _pendingRestoreRequest = restoreRequest;
                ShowReady(StartupGatePath.Combined);
                return;
            }

            // The update is ready but staging the backup failed. Switching to UpdateOnly makes
            // BuildReadyMessage mention _restoreDownloadError.
            _path = StartupGatePath.UpdateOnly;
            ShowReady(StartupGatePath.UpdateOnly);
        }

        private async Task RunNewerBackupOnlyPathAsync(
            PantryDeskCore.Backup.BackupEntry entry,
            PantryDeskCore.Backup.B2BackupConfig b2Config)
        {
            _path = StartupGatePath.NewerBackupOnly;
            _pendingUpdate = null;
            var restoreRequest = await TryStageNewerBackupAsync(entry, b2Config).ConfigureAwait(true);
            if (_gateClosed || !SessionManager.IsLoggedIn)
            {
                SignalGateClosed(UpdateGateCloseOutcome.ClosedNormally);
                return;
            }

            // On failure the user must acknowledge; GateClosedTask stays pending until OK closes
            // the gate.
            if (restoreRequest == null)
            {
                ShowFailureAcknowledgement(
                    $"Newer data could not be downloaded: {_restoreDownloadError ?? "Download failed."} " +
                    "PantryDesk will continue without applying it.");
                return;
            }

            _pendingRestoreRequest = restoreRequest;
            ShowReady(StartupGatePath.NewerBackupOnly);
        }

        /// <summary>
        /// Returns true only when the download completes with the gate open and the session still
        /// logged in. Ready is shown here only on the update-only path, because the combined path
        /// still has the backup to stage.
        /// </summary>
        private async Task<bool> RunUpdateDownloadPhaseAsync(Velopack.UpdateInfo update, bool allowSkip)
        {
            Phase = UpdateGatePhase.Downloading;
            _isDownloadingRestore = false;
            DownloadProgress = 0;
            ShowSkipButton = false;
            _pendingUpdate = update;

            // The previous source is disposed before it is replaced; the linked token then cancels
            // on either an explicit cancel or the five-minute cap.
            _downloadCts?.Dispose();
            _downloadCts = new CancellationTokenSource();
            using var timeoutCts = new CancellationTokenSource(DownloadFailOpenCap);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_downloadCts.Token, timeoutCts.Token);

            if (allowSkip)
            {
                // The reveal rechecks Phase and _path after its delay, so a download that finished
                // first does not get a skip button.
                _ = RevealSkipAfterDelayAsync(linkedCts.Token);
            }

            try
            {
                await _updateService.DownloadUpdatesAsync(
                    update,
                    progress =>
                    {
                        // Progress may be reported off the UI thread, so the property is set
                        // through the dispatcher.
                        Avalonia.Threading.Dispatcher.UIThread.Post(
                            () => DownloadProgress = progress);
                    },
                    linkedCts.Token).ConfigureAwait(true);

                if (_gateClosed || !SessionManager.IsLoggedIn)
                {
                    return false;
                }

                // Set before ShowReady changes Phase, so the ready message that Phase re-raises
                // already contains the version.
                NewVersion = update.TargetFullRelease.Version.ToString();
                ShowSkipButton = false;

                if (_path == StartupGatePath.UpdateOnly)
                {
                    ShowReady(StartupGatePath.UpdateOnly);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                // With skip allowed, a cancellation from skip, timeout or close ends the gate; on
                // the combined path it returns false and the backup is tried instead.
                if (allowSkip)
                {
                    CloseGate();
                }

                return false;
            }
            catch
            {
                // Other errors just report failure; the caller decides whether to close the gate
                // or fall back to the backup.
                return false;
            }
            finally
            {
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }

        /// <summary>
        /// Returns the staged restore request, or null after any exception, including cancellation
        /// or timeout. The exception message is kept in _restoreDownloadError for the ready or
        /// failure text.
        /// </summary>
        private async Task<PantryDeskCore.Backup.PendingRestoreRequest?> TryStageNewerBackupAsync(
            PantryDeskCore.Backup.BackupEntry entry,
            PantryDeskCore.Backup.B2BackupConfig b2Config)
        {
            Phase = UpdateGatePhase.Downloading;
            _isDownloadingRestore = true;
            DownloadProgress = 0;
            ShowSkipButton = false;
            _restoreDownloadError = null;

            _downloadCts?.Dispose();
            _downloadCts = new CancellationTokenSource();
            using var timeoutCts = new CancellationTokenSource(DownloadFailOpenCap);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_downloadCts.Token, timeoutCts.Token);

            try
            {
                return await PantryDeskCore.Backup.CloudRestorePreRestartStaging.PrepareCloudColdRestoreAsync(
                    entry,
                    b2Config,
                    progress =>
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(
                            () => DownloadProgress = progress);
                    },
                    linkedCts.Token).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _restoreDownloadError = ex.Message;
                return null;
            }
            finally
            {
                // Reset in every case, so a later update download is not labelled as a backup.
                _isDownloadingRestore = false;
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }

        /// <summary>
        /// Reuses the Ready phase on the backup-only path; ApplyAndRestart sees the flag and closes
        /// the gate instead of restarting.
        /// </summary>
        private void ShowFailureAcknowledgement(string message)
        {
            _isFailureAcknowledgement = true;
            _failureAcknowledgementMessage = message;
            _path = StartupGatePath.NewerBackupOnly;
            Phase = UpdateGatePhase.Ready;
        }

        private void ShowReady(StartupGatePath path)
        {
            _path = path;
            Phase = UpdateGatePhase.Ready;
            // GateClosedTask completes with RestartPending as soon as Ready is shown, before the
            // user clicks OK.
            SignalGateClosed(UpdateGateCloseOutcome.RestartPending);
        }

        private string BuildReadyMessage()
        {
            if (_isFailureAcknowledgement)
            {
                return _failureAcknowledgementMessage
                    ?? "Newer data could not be downloaded. PantryDesk will continue without applying it.";
            }

            return _path switch
            {
                StartupGatePath.Combined => CombinedReadyMessage,
                StartupGatePath.NewerBackupOnly => NewerBackupOnlyReadyMessage,
                StartupGatePath.UpdateOnly when !string.IsNullOrEmpty(_restoreDownloadError) =>
                    $"Version v{NewVersion} is ready to install (current: v{CurrentVersion}). " +
                    $"Newer data could not be downloaded: {_restoreDownloadError} " +
                    "PantryDesk will restart to apply the update only.",
                StartupGatePath.UpdateOnly =>
                    $"Version v{NewVersion} is ready to install (current: v{CurrentVersion}). " +
                    "PantryDesk will restart to finish updating when you click OK.",
                _ => string.Empty
            };
        }

        /// <summary>
        /// After the delay the checks run off the UI thread because of ConfigureAwait(false), so
        /// the property is set through the dispatcher.
        /// </summary>
        private async Task RevealSkipAfterDelayAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(SkipRevealDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (_gateClosed || Phase != UpdateGatePhase.Downloading || _path != StartupGatePath.UpdateOnly)
            {
                return;
            }

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowSkipButton = true);
        }

        /// <summary>
        /// The restore request is saved before the update is applied, so on the combined path both
        /// are on disk before the restart. Without a pending update, only the backup-only path
        /// requests a shutdown.
        /// </summary>
        private void ApplyAndRestart()
        {
            if (Phase != UpdateGatePhase.Ready)
            {
                return;
            }

            if (_isFailureAcknowledgement)
            {
                CloseGate();
                return;
            }

            if (_pendingRestoreRequest != null)
            {
                PantryDeskCore.Backup.PendingRestoreRequest.Save(_pendingRestoreRequest);
            }

            if (_pendingUpdate != null)
            {
                _updateService.ApplyUpdatesAndRestart(_pendingUpdate);
                return;
            }

            if (_path == StartupGatePath.NewerBackupOnly)
            {
                _options.RequestRestoreOnlyShutdown?.Invoke();
                SignalGateClosed(UpdateGateCloseOutcome.RestartPending);
            }
        }

        private void SkipForNow()
        {
            // Skip only applies to a plain update. The cancelled download's catch also calls
            // CloseGate, which returns early once the gate is closed.
            if (_path != StartupGatePath.UpdateOnly)
            {
                return;
            }

            _downloadCts?.Cancel();
            CloseGate();
        }

        /// <summary>
        /// Safe to call repeatedly: after the first call it returns at once, so the modal is hidden
        /// and the outcome signalled only once.
        /// </summary>
        private void CloseGate()
        {
            if (_gateClosed)
            {
                return;
            }

            _gateClosed = true;
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _downloadCts = null;
            _modalService.HideUpdateAvailable();
            SignalGateClosed(UpdateGateCloseOutcome.ClosedNormally);
        }

        private void SignalGateClosed(UpdateGateCloseOutcome outcome)
        {
            // TrySetResult keeps the first outcome, so RestartPending from ShowReady is not
            // overwritten by a later ClosedNormally from CancelActiveWork.
            _gateCloseTcs.TrySetResult(outcome);
        }

        private enum StartupGatePath
        {
            UpdateOnly,
            NewerBackupOnly,
            Combined,
        }
    }
}
