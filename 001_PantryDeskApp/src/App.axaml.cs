/*
 * Sets up the desktop application and decides whether a cloud backup must run before it exits. At
 * launch it installs configuration fallbacks, reports UI-thread exceptions, creates the shared
 * AppViewModel and main window, and starts the startup sequence without awaiting it. Both the
 * lifetime's ShutdownRequested and the window's Closing event pass through
 * ShouldAttemptShutdownBackup. When a backup is warranted, the close is cancelled and a flow
 * either uploads at once or asks the user first, with a retry dialog on failure. Two UI-thread
 * flags coordinate this: _shutdownBackupInProgress blocks re-entry while a flow runs, and
 * _allowShutdownClose lets the final window.Close() through.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using ReactiveUI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using LiveChartsCore;
using PantryDeskApp.Configuration;
using PantryDeskApp.Converters;
using PantryDeskApp.Services;
using PantryDeskApp.Startup;
using PantryDeskApp.ViewModels;
using PantryDeskApp.ViewModels.Reports;
using PantryDeskApp.Views;
using PantryDeskCore.Application;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Diagnostics;

namespace PantryDeskApp;

public partial class App : Application
{
    private AppViewModel? _appViewModel;
    private AvaloniaStartupCallbacks? _callbacks;
    private bool _allowShutdownClose;
    private bool _shutdownBackupInProgress;
    private string? _lastShutdownFailureMessage;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        LiveCharts.Configure(config =>
        {
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Installed before startup runs or any shutdown path resolves configuration, so the
        // build-time credential providers are in place as fallbacks for both.
        AppConfig.B2BackupConfigFallback = B2BackupConfigProvider.FromBuildTimeCredentials;
        AppConfig.GeoapifyApiKeyFallback = GeoapifyApiKeyProvider.FromBuildTimeCredentials;

        // The exception is reported and flushed at once, but e.Handled is left unset, so the
        // dispatcher's default handling still applies.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            SentryMonitoring.CaptureException(e.Exception, "avalonia.dispatcher.unhandled");
            SentryMonitoring.Flush();
        };

        // Only a classic desktop lifetime gets a window; in any other lifetime no view model is
        // created and no shutdown hooks are attached.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _appViewModel = new AppViewModel();
            _callbacks = new AvaloniaStartupCallbacks(_appViewModel);
            var window = new MainWindow
            {
                DataContext = _appViewModel
            };

            desktop.MainWindow = window;
            // Because closing the main window ends the application, every shutdown flow finishes
            // by calling window.Close().
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // Both paths run the same backup check, since a shutdown can come from the lifetime or
            // begin with closing the window.
            desktop.ShutdownRequested += (_, e) => HandleShutdownRequested(window, e);
            window.Closing += (_, e) => HandleMainWindowClosing(window, e);
            _ = RunStartupAsync(desktop, _appViewModel);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void HandleShutdownRequested(MainWindow window, ShutdownRequestedEventArgs e)
    {
        // Lets the request proceed once the close is approved, and avoids starting a second flow
        // while one is already running.
        if (_allowShutdownClose || _shutdownBackupInProgress)
        {
            return;
        }

        if (!ShouldAttemptShutdownBackup())
        {
            return;
        }

        // The flag is set synchronously, before any await, so a request arriving during the flow
        // returns early.
        e.Cancel = true;
        _shutdownBackupInProgress = true;
        _ = CompleteShutdownWithBackupAsync(window);
    }

    private void HandleMainWindowClosing(MainWindow window, WindowClosingEventArgs e)
    {
        if (_allowShutdownClose)
        {
            _callbacks?.OnMainWindowClosed();
            return;
        }

        // Keeps the window open until the running flow calls AllowShutdownAndCloseAsync.
        if (_shutdownBackupInProgress)
        {
            e.Cancel = true;
            return;
        }

        if (!ShouldAttemptShutdownBackup())
        {
            _callbacks?.OnMainWindowClosed();
            return;
        }

        e.Cancel = true;
        _shutdownBackupInProgress = true;
        _ = CompleteShutdownWithBackupAsync(window);
    }

    /// <summary>
    /// Returns true only with a view model, outside demo mode, with no pending restore request,
    /// with the dirty tracker reporting changes, and when the coordinator allows an automatic
    /// backup with the resolved config.
    /// </summary>
    private bool ShouldAttemptShutdownBackup()
    {
        if (_appViewModel is null || AppConfig.IsDemoMode || PendingRestoreRequest.Exists())
        {
            return false;
        }

        if (!CloudBackupDirtyTracker.IsDirty())
        {
            return false;
        }

        var config = B2BackupConfigProvider.Resolve();
        return CloudBackupCoordinator.CanAttemptAutomaticBackup(
            _appViewModel.BackupPassphraseService,
            _appViewModel.BackupPassphraseStore,
            config);
    }

    private async Task CompleteShutdownWithBackupAsync(MainWindow window)
    {
        if (_appViewModel is null)
        {
            return;
        }

        var b2Config = B2BackupConfigProvider.Resolve();
        var modalRunner = new CloudBackupModalRunner(
            _appViewModel.ModalService,
            _appViewModel.BackupPassphraseService,
            _appViewModel.BackupPassphraseStore,
            b2Config);
        var vm = new CloudBackupModalViewModel();
        // With routine automatic backup enabled, the upload starts behind a progress modal;
        // otherwise the user is asked first.
        var autoEnabled = CloudBackupCoordinator.IsRoutineAutomaticCloudBackupEnabled();

        try
        {
            if (autoEnabled)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    vm.ShowProgress();
                    _appViewModel.ModalService.ShowCloudBackup(vm);
                });

                // A single attempt; on success the shell's backup status is refreshed before the
                // window closes.
                var outcome = await modalRunner.TryShutdownBackupOnceAsync().ConfigureAwait(false);
                if (outcome.IsSuccess)
                {
                    await _appViewModel.Shell.RefreshBackupStatusAsync(b2Config).ConfigureAwait(false);
                    await AllowShutdownAndCloseAsync(window).ConfigureAwait(false);
                    return;
                }

                // Stored in a field so the failure dialog's loop can show it and replace it after
                // each retry.
                _lastShutdownFailureMessage = outcome.UserMessage;
                await ShowShutdownFailureDialogAsync(window, modalRunner, vm, autoEnabled).ConfigureAwait(false);
                return;
            }

            await ShowShutdownDirtyPromptAsync(window, modalRunner, vm).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Only the flag is reset. The close stays cancelled, so the window remains open and a
            // later close runs the check again.
            await Dispatcher.UIThread.InvokeAsync(() => _shutdownBackupInProgress = false);
        }
        finally
        {
            // Runs on every exit path, including success and exceptions.
            _appViewModel.BackupPassphraseService.Clear();
        }
    }

    private async Task ShowShutdownDirtyPromptAsync(
        MainWindow window,
        CloudBackupModalRunner modalRunner,
        CloudBackupModalViewModel vm)
    {
        if (_appViewModel is null)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() => { vm.ShowShutdownDirtyPrompt(); });
        // The wait starts on the UI thread, and its result is awaited here, so choice holds the
        // user's selection.
        var choice = await Dispatcher.UIThread.InvokeAsync(
            () => _appViewModel.ModalService.WaitForCloudBackupChoiceAsync(vm));
        await Dispatcher.UIThread.InvokeAsync(() => _appViewModel.ModalService.HideCloudBackup());

        if (choice == CloudBackupDialogChoice.Backup)
        {
            var outcome = await modalRunner.TryShutdownBackupOnceAsync().ConfigureAwait(false);
            if (outcome.IsSuccess)
            {
                var config = B2BackupConfigProvider.Resolve();
                await _appViewModel.Shell.RefreshBackupStatusAsync(config).ConfigureAwait(false);
                await AllowShutdownAndCloseAsync(window).ConfigureAwait(false);
                return;
            }

            _lastShutdownFailureMessage = outcome.UserMessage;
            // autoEnabled is false here because this path is only reached when routine automatic
            // backup is off.
            await ShowShutdownFailureDialogAsync(window, modalRunner, vm, autoEnabled: false).ConfigureAwait(false);
            return;
        }

        // Any choice other than Backup closes without uploading.
        await AllowShutdownAndCloseAsync(window).ConfigureAwait(false);
    }

    private async Task ShowShutdownFailureDialogAsync(
        MainWindow window,
        CloudBackupModalRunner modalRunner,
        CloudBackupModalViewModel vm,
        bool autoEnabled)
    {
        if (_appViewModel is null)
        {
            return;
        }

        // Each pass shows the latest failure message and waits for a choice. Retry uploads again,
        // and any other choice leaves the loop.
        while (true)
        {
            // Copied to a local before the lambda, so the dialog gets the message as it is at this
            // iteration.
            var failureMessage = _lastShutdownFailureMessage;
            await Dispatcher.UIThread.InvokeAsync(() => { vm.ShowShutdownFailed(autoEnabled, failureMessage); });
            var choice = await Dispatcher.UIThread.InvokeAsync(
                () => _appViewModel.ModalService.WaitForCloudBackupChoiceAsync(vm));
            await Dispatcher.UIThread.InvokeAsync(() => _appViewModel.ModalService.HideCloudBackup());

            if (choice != CloudBackupDialogChoice.Retry)
            {
                break;
            }

            var outcome = await modalRunner.TryShutdownBackupOnceAsync().ConfigureAwait(false);
            if (outcome.IsSuccess)
            {
                var config = B2BackupConfigProvider.Resolve();
                await _appViewModel.Shell.RefreshBackupStatusAsync(config).ConfigureAwait(false);
                await AllowShutdownAndCloseAsync(window).ConfigureAwait(false);
                return;
            }

            _lastShutdownFailureMessage = outcome.UserMessage;
        }

        // Leaving the loop without success still closes the application, with no upload.
        await AllowShutdownAndCloseAsync(window).ConfigureAwait(false);
    }

    private async Task AllowShutdownAndCloseAsync(MainWindow window)
    {
        // All state changes run in one UI-thread step. _allowShutdownClose is set before Close(),
        // so the Closing handler lets the window go and calls OnMainWindowClosed.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _allowShutdownClose = true;
            _shutdownBackupInProgress = false;
            _lastShutdownFailureMessage = null;
            _appViewModel?.ModalService.HideCloudBackup();
            window.Close();
        });
    }

    private async Task RunStartupAsync(IClassicDesktopStyleApplicationLifetime desktop, AppViewModel appViewModel)
    {
        try
        {
            // _callbacks was assigned just before this method was started. ConfigureAwait(true)
            // resumes on the captured context.
            var outcome = await new ApplicationStartup(
                appViewModel.BackupPassphraseService,
                appViewModel.BackupPassphraseStore).RunAsync(_callbacks!).ConfigureAwait(true);

            if (outcome.Shell == MainShell.Exit)
            {
                await Dispatcher.UIThread.InvokeAsync(() => desktop.Shutdown(0));
            }
        }
        catch (Exception ex)
        {
            // Skips a second report when the crash reporter already sent this same exception
            // object.
            if (!ReferenceEquals(ex, CrashReporter.LastReportedException))
            {
                SentryMonitoring.CaptureException(ex, "startup.failure");
            }

            CrashReporter.ClearLastReported();
            SentryMonitoring.Flush();

            // A restore request still pending after a failed startup is passed to
            // QuarantineFailed.
            if (PendingRestoreRequest.Exists())
            {
                PendingRestoreRequest.QuarantineFailed();
            }
            // Exit code 0 is used on this failure path too.
            await Dispatcher.UIThread.InvokeAsync(() => desktop.Shutdown(0));
        }
    }
}
