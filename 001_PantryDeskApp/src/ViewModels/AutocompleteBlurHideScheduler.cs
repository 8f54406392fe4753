using Avalonia.Threading;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Defers autocomplete dropdown hiding after LostFocus so a suggestion row tap can cancel the pending close.
/// </summary>
internal sealed class AutocompleteBlurHideScheduler
{
    /// <summary>
    /// The delay gives a suggestion row click time to call CancelPendingHide before the close runs.
    /// </summary>
    private const int HideDelayMs = 200;

    private int _generation;

    public void ScheduleHide(Action hide)
    {
        // Each call bumps the generation, so only the most recent schedule can still hide.
        var generation = ++_generation;
        _ = RunAsync(generation, hide);
    }

    public void CancelPendingHide()
    {
        _generation++;
    }

    private async Task RunAsync(int generation, Action hide)
    {
        // The hide goes to the UI thread that scheduled it, even when that window has gone by then.
        var dispatcher = Dispatcher.UIThread;
        await Task.Delay(HideDelayMs).ConfigureAwait(false);
        await dispatcher.InvokeAsync(() =>
        {
            // A newer schedule or a cancel since this one started makes the generations differ, so
            // the hide is skipped.
            if (generation != _generation)
            {
                return;
            }

            hide();
        });
    }
}
