using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PantryDeskCore.Backup;

namespace PantryDeskApp.Services
{
    /// <summary>
    /// Invokes a timeout callback after a configurable period of user inactivity.
    /// The countdown is reset by input events on the attached window.
    /// </summary>
    public sealed class IdleTimeoutService : IDisposable
    {
        private readonly Func<Task> _onTimeout;
        private DispatcherTimer? _timer;
        private Window? _window;
        private bool _timeoutInProgress;

        /// <summary>
        /// Initializes a new instance of the <see cref="IdleTimeoutService"/> class.
        /// </summary>
        /// <param name="onTimeout">Asynchronous callback to execute when idle timeout triggers.</param>
        public IdleTimeoutService(Func<Task> onTimeout)
        {
            _onTimeout = onTimeout ?? throw new ArgumentNullException(nameof(onTimeout));
        }

        /// <summary>
        /// Attaches to the main window, listens for pointer and key input, and starts the idle countdown.
        /// </summary>
        public void Start(Window window)
        {
            // Calling Start again detaches the previous window's handlers first, so handlers are
            // never attached twice.
            Stop(); // clear any existing state and handlers
            _window = window;
            ResetTimer();
            // handledEventsToo makes input that a control already consumed still reset the
            // countdown.
            window.AddHandler(InputElement.PointerMovedEvent, OnInput, RoutingStrategies.Bubble, handledEventsToo: true);
            window.AddHandler(InputElement.PointerPressedEvent, OnInput, RoutingStrategies.Bubble, handledEventsToo: true);
            window.AddHandler(InputElement.KeyDownEvent, OnInput, RoutingStrategies.Bubble, handledEventsToo: true);
        }

        /// <summary>
        /// Detaches all event handlers and stops the idle timer.
        /// </summary>
        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTimerTick;
                _timer = null;
            }
            if (_window != null)
            {
                _window.RemoveHandler(InputElement.PointerMovedEvent, OnInput);
                _window.RemoveHandler(InputElement.PointerPressedEvent, OnInput);
                _window.RemoveHandler(InputElement.KeyDownEvent, OnInput);
                _window = null;
            }
        }

        /// <summary>
        /// Disposes the idle timeout service and releases resources.
        /// </summary>
        public void Dispose() => Stop();

        private void OnInput(object? sender, EventArgs e) => ResetTimer();

        private void ResetTimer()
        {
            // The setting is re-read on every reset, so a changed value applies from the next
            // input.
            int minutes = CloudBackupSettings.GetIdleTimeoutMinutes();
            if (_timer is null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
                _timer.Tick += OnTimerTick;
            }
            else
            {
                _timer.Interval = TimeSpan.FromMinutes(minutes);
                // Stopping before Start restarts the countdown from the full interval.
                _timer.Stop();
            }
            _timer.Start();
        }

        private async void OnTimerTick(object? sender, EventArgs e)
        {
            // Stops the timer so no further ticks occur until input or Start restarts the
            // countdown.
            _timer?.Stop();
            // Input during the awaited callback restarts the timer, and the next tick could arrive
            // before the callback finishes. This guard keeps a second run from starting.
            if (_timeoutInProgress) return;

            _timeoutInProgress = true;
            try
            {
                // Resumes on the UI thread, so the flag and timer are only touched from the
                // dispatcher.
                await _onTimeout().ConfigureAwait(true);
            }
            finally
            {
                // Runs even if the callback throws, so later timeouts are not blocked.
                _timeoutInProgress = false;
            }
        }
    }
}
