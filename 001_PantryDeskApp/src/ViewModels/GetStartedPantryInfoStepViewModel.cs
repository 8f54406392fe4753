/*
 * Holds the editable pantry details for one step of the first-run setup flow and moves them
 * between the form and a FirstRunSetupDraft. Fields start with sample values and may be
 * overwritten from the config table at construction. They can also be reloaded from a draft.
 * CanContinue follows FoodBankName, and TrySaveToDraft copies all six fields only when that name
 * is not blank.
 */
using System;
using System.Reactive.Linq;
using PantryDeskCore.Application;
using PantryDeskCore.Data;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class GetStartedPantryInfoStepViewModel: ViewModelBase, IGetStartedStepViewModel
{
    private bool _canContinue;
    private string _errorMessage = string.Empty;
    private string _foodBankName = "Sample Valley Food Bank";
    private string _county = "Cedar";
    private string _manager = "Alex Sample";
    private string _phone = "(555) 010-0100";
    private string _streetAddress = "100 Example St, Sampleton, ST 00000";
    private string _mailingAddress = "PO Box 100, Sampleton, ST 00000";

    /// <summary>
    /// Stored config values replace the sample values before the subscription starts. WhenAnyValue
    /// emits the current name at once, so CanContinue is correct from the start.
    /// </summary>
    public GetStartedPantryInfoStepViewModel(bool loadFromExistingDatabase)
    {
        if (loadFromExistingDatabase)
            LoadFromDatabaseIfPresent();

        this.WhenAnyValue(x => x.FoodBankName)
            .Subscribe(name => CanContinue = !string.IsNullOrWhiteSpace(name));
    }

    public string StepTitle => "Food pantry information";

    public string StepDescription =>
        "Used on reports and in the app. You can change this later in Admin settings.";

    public bool CanContinue
    {
        get => _canContinue;
        private set => this.RaiseAndSetIfChanged(ref _canContinue, value);
    }

    /// <summary>
    /// This step never warns, so the value is always empty.
    /// </summary>
    public string WarningMessage => string.Empty;

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    public string FoodBankName
    {
        get => _foodBankName;
        set => this.RaiseAndSetIfChanged(ref _foodBankName, value);
    }

    public string County
    {
        get => _county;
        set => this.RaiseAndSetIfChanged(ref _county, value);
    }

    public string Manager
    {
        get => _manager;
        set => this.RaiseAndSetIfChanged(ref _manager, value);
    }

    public string Phone
    {
        get => _phone;
        set => this.RaiseAndSetIfChanged(ref _phone, value);
    }

    public string StreetAddress
    {
        get => _streetAddress;
        set => this.RaiseAndSetIfChanged(ref _streetAddress, value);
    }

    public string MailingAddress
    {
        get => _mailingAddress;
        set => this.RaiseAndSetIfChanged(ref _mailingAddress, value);
    }

    public void ClearMessages() => ErrorMessage = string.Empty;

    /// <summary>
    /// Copies every field from the draft as it stands, including empty ones, and clears any earlier
    /// error.
    /// </summary>
    public void LoadFromDraft(FirstRunSetupDraft draft)
    {
        FoodBankName = draft.FoodBankName;
        County = draft.County;
        Manager = draft.Manager;
        Phone = draft.Phone;
        StreetAddress = draft.StreetAddress;
        MailingAddress = draft.MailingAddress;
        ClearMessages();
    }

    /// <summary>
    /// Rejects only a null, empty or whitespace FoodBankName; it then leaves the draft untouched
    /// and sets ErrorMessage. Otherwise all six fields are copied exactly as typed, without
    /// trimming.
    /// </summary>
    public GetStartedStepSaveResult TrySaveToDraft(FirstRunSetupDraft draft)
    {
        ClearMessages();

        if (string.IsNullOrWhiteSpace(FoodBankName))
        {
            ErrorMessage = "Food Pantry Name is required.";
            return GetStartedStepSaveResult.Invalid;
        }

        draft.FoodBankName = FoodBankName;
        draft.County = County;
        draft.Manager = Manager;
        draft.Phone = Phone;
        draft.StreetAddress = StreetAddress;
        draft.MailingAddress = MailingAddress;
        return GetStartedStepSaveResult.Valid;
    }

    /// <summary>
    /// A key overrides its field only when the stored value is not null, so an empty stored string
    /// still replaces the sample. If an exception occurs partway, values read before it stay set
    /// and the rest keep their sample values.
    /// </summary>
    private void LoadFromDatabaseIfPresent()
    {
        try
        {
            using var conn = DatabaseManager.GetConnection();
            FoodBankName = ConfigRepository.GetValue(conn, "food_bank_name") ?? FoodBankName;
            County = ConfigRepository.GetValue(conn, "county") ?? County;
            Manager = ConfigRepository.GetValue(conn, "manager") ?? Manager;
            Phone = ConfigRepository.GetValue(conn, "phone") ?? Phone;
            StreetAddress = ConfigRepository.GetValue(conn, "street_address") ?? StreetAddress;
            MailingAddress = ConfigRepository.GetValue(conn, "mailing_address") ?? MailingAddress;
        }
        catch
        {
            // Keep defaults when the database is unavailable.
        }
    }
}
