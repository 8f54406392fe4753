/*
 * Backs the prompt shown when a member's name already exists in another household, and offers
 * three choices. Every choice first hides the modal through the app's modal service. Going to the
 * household runs the optional callback and then navigates by the existing household id. Saving
 * anyway runs the caller's save action.
 */
using System;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class MemberDuplicateViewModel : ViewModelBase {
    private readonly AppViewModel _app;
    private readonly Action _saveAnyway;
    private readonly Action? _onGoToHousehold;

    public MemberDuplicateViewModel(
        AppViewModel app,
        int existingHouseholdId,
        string householdCode,
        Action saveAnyway,
        Action? onGoToHousehold = null) {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _saveAnyway = saveAnyway ?? throw new ArgumentNullException(nameof(saveAnyway));
        _onGoToHousehold = onGoToHousehold;
        ExistingHouseholdId = existingHouseholdId;
        HouseholdCode = householdCode ?? string.Empty;

        GoToHouseholdCommand = ReactiveCommand.Create(ExecuteGoToHousehold);
        SaveAnywayCommand = ReactiveCommand.Create(ExecuteSaveAnyway);
        ContinueEditingCommand = ReactiveCommand.Create(ExecuteContinueEditing);
    }

    public string HouseholdCode { get; }

    public int ExistingHouseholdId { get; }

    public string GoToHouseholdButtonText => "Go to Household: " + HouseholdCode;

    public string Message => $"A member with this name already exists in another household ({HouseholdCode}).";

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> GoToHouseholdCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveAnywayCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ContinueEditingCommand { get; }

    /// <summary>
    /// The order is: close the modal, run the caller's optional cleanup, then open the existing
    /// household's profile.
    /// </summary>
    private void ExecuteGoToHousehold() {
        _app.ModalService.HideMemberDuplicate();
        _onGoToHousehold?.Invoke();
        _app.NavigateToHouseholdProfile(ExistingHouseholdId);
    }

    private void ExecuteSaveAnyway() {
        _app.ModalService.HideMemberDuplicate();
        _saveAnyway();
    }

    /// <summary>
    /// Only closes the prompt. The caller's save action is not run, so the form stays as it was.
    /// </summary>
    private void ExecuteContinueEditing() {
        _app.ModalService.HideMemberDuplicate();
    }
}
