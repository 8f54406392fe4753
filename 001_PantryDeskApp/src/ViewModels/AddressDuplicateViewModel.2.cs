/*
 * Drives a dialog about a possible duplicate address. Continue editing only closes it, while the
 * go-to command picks an action from the button text and then closes.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class AddressDuplicateViewModel : ViewModelBase
{
    private readonly Func<Task> _requestClose;
    private readonly Func<Task> _requestStartNewHousehold;
    private readonly Func<Task> _requestOpenHousehold;

    public AddressDuplicateViewModel(
        string message,
        string? goToHouseholdButtonText,
        Func<Task> requestClose,
        Func<Task> requestStartNewHousehold,
        Func<Task>? requestOpenHousehold)
    {
        Message = message;
        GoToHouseholdButtonText = goToHouseholdButtonText;
        _requestClose = requestClose;
        _requestStartNewHousehold = requestStartNewHousehold;
        // A missing open callback becomes a no-op task, so GoToHouseholdAsync can always await it.
        _requestOpenHousehold = requestOpenHousehold ?? (() => Task.CompletedTask);

        ContinueEditingCommand = ReactiveCommand.CreateFromTask(ContinueEditingAsync);
        GoToHouseholdCommand = ReactiveCommand.CreateFromTask(GoToHouseholdAsync);
    }

    public string Message { get; }

    public string? GoToHouseholdButtonText { get; }

    public ReactiveCommand<Unit, Unit> ContinueEditingCommand { get; }

    public ReactiveCommand<Unit, Unit> GoToHouseholdCommand { get; }

    private Task ContinueEditingAsync()
    {
        return _requestClose();
    }

    private async Task GoToHouseholdAsync()
    {
        // The exact text "Start New Household" starts a new household, and any other non-null text
        // opens the existing one. Null text does neither, and the close callback runs after
        // whichever action was awaited.
        if (GoToHouseholdButtonText == "Start New Household")
        {
            await _requestStartNewHousehold();
        }
        else if (GoToHouseholdButtonText is not null)
        {
            await _requestOpenHousehold();
        }

        await _requestClose();
    }
}
