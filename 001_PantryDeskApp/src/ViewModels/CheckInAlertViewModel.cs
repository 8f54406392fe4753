using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Popup that surfaces a household's alert-flagged notes at check-in.
/// The "Continue" button hides the popup and unblocks the awaiting caller with <c>true</c>;
/// cancelling the pending dismiss resolves the caller with <c>false</c>.
/// </summary>
public sealed class CheckInAlertViewModel : ViewModelBase
{
    /// <summary>
    /// Dismiss calls this with true, and CancelPendingDismiss calls it with false. Nothing here
    /// stops both from running.
    /// </summary>
    private readonly Action<bool> _onComplete;

    public CheckInAlertViewModel(IReadOnlyList<HouseholdNote> alertNotes, Action<bool> onComplete)
    {
        AlertNotes = alertNotes;
        _onComplete = onComplete;

        DismissCommand = ReactiveCommand.Create(ExecuteDismiss);
    }

    public IReadOnlyList<HouseholdNote> AlertNotes { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DismissCommand { get; }

    /// <summary>
    /// This is set by the code that shows the popup. Until then, Dismiss only reports completion.
    /// </summary>
    internal Action? HideModal { get; set; }

    private void ExecuteDismiss()
    {
        // The popup is hidden before the caller is unblocked.
        HideModal?.Invoke();
        _onComplete(true);
    }

    internal void CancelPendingDismiss()
    {
        _onComplete(false);
    }
}
