using System;
using System.Reactive;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// View model for the "Address already exists" modal shown from Add Household when there is a duplicate.
/// Provides Continue Editing (closes modal) and Go to Household (closes modal, navigates to household profile).
/// </summary>
public sealed class AddressDuplicateViewModel : ViewModelBase
{
    private readonly AppViewModel _app;

    /// <summary>
    /// Creates an AddressDuplicateViewModel.
    /// </summary>
    /// <param name="app">App view model for modal visibility and navigation.</param>
    /// <param name="existingHouseholdId">Primary key of the existing household at the address.</param>
    /// <param name="householdCode">Household code of the existing match (e.g. #605).</param>
    public AddressDuplicateViewModel(AppViewModel app, int existingHouseholdId, string householdCode)
    {
        // A null code becomes empty so the message and button text never contain a null.
        _app = app ?? throw new ArgumentNullException(nameof(app));
        ExistingHouseholdId = existingHouseholdId;
        HouseholdCode = householdCode ?? string.Empty;
        GoToHouseholdCommand = ReactiveCommand.Create(ExecuteGoToHousehold);
        ContinueEditingCommand = ReactiveCommand.Create(ExecuteContinueEditing);
    }

    /// <summary>Household code for the existing match (e.g. "#605"). Used in the modal message and Go to Household label.</summary>
    public string HouseholdCode { get; }

    /// <summary>Primary key of the existing household. Used by GoTo Household to navigate to the profile hub.</summary>
    public int ExistingHouseholdId { get; }

    /// <summary>Label for the Go to Household button (e.g. "Go to Household: #605").</summary>
    public string GoToHouseholdButtonText => $"Go to Household: {HouseholdCode}";

    /// <summary>Message text for the modal body.</summary>
    public string Message => $"A household already exists at this address ({HouseholdCode}).";

    /// <summary>Closes the modal and navigates to the existing household profile hub.</summary>
    public ReactiveCommand<Unit, Unit> GoToHouseholdCommand { get; }

    /// <summary>Closes the modal and returns to Add Household with form unchanged.</summary>
    public ReactiveCommand<Unit, Unit> ContinueEditingCommand { get; }

    private void ExecuteGoToHousehold()
    {
        // The modal is hidden before navigating so it is not left over the household profile.
        _app.ModalService.HideAddressDuplicate();
        _app.NavigateToHouseholdProfile(ExistingHouseholdId);
    }

    private void ExecuteContinueEditing()
    {
        _app.ModalService.HideAddressDuplicate();
    }
}
