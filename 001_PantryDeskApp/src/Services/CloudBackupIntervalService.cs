using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskCore.Backup;

namespace PantryDeskApp.Services;

/// <summary>
/// Background loop: when enabled, wakes every <see cref="CloudBackupSettings.GetBackupIntervalMinutes"/>,
/// runs a cloud backup if PantryDesk data changed since last successful backup.
/// </summary>
public sealed class CloudBackupIntervalService : IDisposable
{
    /// <summary>
    /// Upper bound on how long StopAsync waits for a running backup before letting shutdown
    /// continue.
    /// </summary>
    private static readonly TimeSpan StopDrainTimeout = TimeSpan.FromMinutes(2);

    private readonly BackupPassphraseService _passphraseService;
    private readonly IBackupPassphraseStore _passphraseStore;
    private readonly B2BackupConfig _b2Config;
    private readonly CloudBackupOrchestrator _orchestrator;
    private readonly Func<Task>? _onBackupCompleted;
    private PeriodicTimer? _timer;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private readonly object _stopLock = new();

    /// <summary>
    /// Creates the interval service.
    /// </summary>
    /// <param name="onBackupCompleted">
    /// Optional callback invoked on the UI thread after a successful scheduled backup — refreshes
    /// Data &amp; Backup sidebar (<c>LatestRecoveryPointText</c>).
    /// </param>
    public CloudBackupIntervalService(
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore passphraseStore,
        B2BackupConfig b2Config,
        Func<Task>? onBackupCompleted = null)
    {
        _passphraseService = passphraseService;
        _passphraseStore = passphraseStore;
        _b2Config = b2Config;
        _onBackupCompleted = onBackupCompleted;
        _orchestrator = new CloudBackupOrchestrator(
            passphraseService,
            passphraseStore,
            b2Config);
    }

    /// <summary>
    /// Starts the background loop if not already running.
    /// </summary>
    public void Start()
    {
        // Only one loop may run at a time; after a stop _loopTask is null, so Start can begin a
        // new loop.
        if (_loopTask is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loopTask = RunLoopAsync(_cts.Token);
    }

    /// <summary>
    /// Cancels the loop and stops the timer. Does not wait for in-flight backups.
    /// </summary>
    public void Stop()
    {
        _ = BeginStop();
    }

    /// <summary>
    /// Cancels the loop and waits up to two minutes for an in-flight backup to finish.
    /// Called from window-closing handlers so shutdown does not race the timer thread.
    /// </summary>
    public async Task StopAsync()
    {
        var loopTask = BeginStop();
        if (loopTask is null || loopTask.IsCompleted)
        {
            return;
        }

        try
        {
            // WaitAsync abandons only the wait; a backup still running at the timeout keeps going
            // in the background.
            await loopTask.WaitAsync(StopDrainTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Best effort — window may still close after timeout.
        }
        catch (Exception)
        {
            // Best effort — do not block window close on shutdown errors.
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private Task? BeginStop()
    {
        // The lock lets Stop, StopAsync and Dispose race safely: only the first caller cancels and
        // the rest get null.
        lock (_stopLock)
        {
            if (_cts is null)
            {
                return null;
            }

            var loopTask = _loopTask;
            // Cancelling before disposing wakes the pending WaitForNextTickAsync, so the loop
            // exits instead of hanging.
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
            _timer?.Dispose();
            _timer = null;
            _loopTask = null;
            return loopTask;
        }
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The interval is re-read each time the outer loop restarts; the inner loop keeps
                // using the timer it was given.
                var minutes = CloudBackupSettings.GetBackupIntervalMinutes();
                _timer?.Dispose();
                _timer = new PeriodicTimer(TimeSpan.FromMinutes(minutes));

                try
                {
                    // WaitForNextTickAsync returns false once the timer is disposed, which ends
                    // the inner loop; the outer loop then checks for cancellation.
                    while (await _timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Ticks with no data changes are skipped, so an idle pantry causes no
                        // uploads.
                        if (!CloudBackupDirtyTracker.IsDirty())
                        {
                            continue;
                        }

                        // The orchestrator call gets no token, so cancellation cannot break off a
                        // backup that has already started.
                        var outcome = await _orchestrator.RunAsync(CloudBackupTrigger.Interval).ConfigureAwait(false);

                        if (outcome.IsSuccess && _onBackupCompleted is not null)
                        {
                            // The callback runs only after a successful backup, and on the UI
                            // thread because it refreshes bound sidebar text.
                            await Dispatcher.UIThread.InvokeAsync(_onBackupCompleted);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown.
        }
    }
}
