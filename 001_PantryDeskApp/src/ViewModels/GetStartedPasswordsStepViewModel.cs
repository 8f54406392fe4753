/*
 * Collects the Entry, Admin and Deck passwords, each typed twice, for one step of the first-run
 * wizard, and checks them before they go into the shared setup draft. Every password setter stores
 * its value and then raises change notices for twelve derived flags that drive the valid and
 * invalid marks on each field. A separate reactive subscription sets CanContinue as soon as all
 * six fields hold non-blank text. The wizard calls LoadFromDraft when the step is shown and
 * TrySaveToDraft when the user continues; only the second method applies the length and match
 * rules and writes to the draft.
 */
using System;
using System.Reactive.Linq;
using PantryDeskApp.ViewModels;
using PantryDeskCore.Application;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class GetStartedPasswordsStepViewModel : ViewModelBase, IGetStartedStepViewModel
{
    /// <summary>
    /// Compared against string Length, so whitespace counts and the unit is UTF-16 code units; for
    /// example "abc" (3) fails and "abcd" (4) passes.
    /// </summary>
    private const int MinPasswordLength = 4;
    private bool _canContinue;
    private string _entryPassword = string.Empty;
    private string _entryPasswordConfirm = string.Empty;
    private string _adminPassword = string.Empty;
    private string _adminPasswordConfirm = string.Empty;
    private string _deckPassword = string.Empty;
    private string _deckPasswordConfirm = string.Empty;
    private string _errorMessage = string.Empty;
    private string _warningMessage = string.Empty;

    public GetStartedPasswordsStepViewModel()
    {
        // The subscription emits immediately with the six empty initial values, so CanContinue
        // starts false. It only tests for non-blank text, not length or matching, so "ab" in every
        // field enables Continue and TrySaveToDraft then rejects it with an ErrorMessage.
        this.WhenAnyValue(
                x => x.EntryPassword,
                x => x.EntryPasswordConfirm,
                x => x.AdminPassword,
                x => x.AdminPasswordConfirm,
                x => x.DeckPassword,
                x => x.DeckPasswordConfirm,
                (e, ec, a, ac, d, dc) =>
                    !string.IsNullOrWhiteSpace(e) &&
                    !string.IsNullOrWhiteSpace(ec) &&
                    !string.IsNullOrWhiteSpace(a) &&
                    !string.IsNullOrWhiteSpace(ac) &&
                    !string.IsNullOrWhiteSpace(d) &&
                    !string.IsNullOrWhiteSpace(dc))
            .Subscribe(v => CanContinue = v);
    }

    public string StepTitle => "Choose role passwords";

    public string StepDescription => "Staff use Entry or Deck for daily check-in; Admin is for settings and backups.";

    public bool CanContinue
    {
        get => _canContinue;
        private set => this.RaiseAndSetIfChanged(ref _canContinue, value);
    }

    public string WarningMessage
    {
        get => _warningMessage;
        private set => this.RaiseAndSetIfChanged(ref _warningMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    public string EntryPassword
    {
        get => _entryPassword;
        set
        {
            // The value is stored before RefreshPasswordValidation runs, because the derived flags
            // read the backing field when their change notices are handled.
            this.RaiseAndSetIfChanged(ref _entryPassword, value);
            RefreshPasswordValidation();
        }
    }

    public string EntryPasswordConfirm
    {
        get => _entryPasswordConfirm;
        set
        {
            this.RaiseAndSetIfChanged(ref _entryPasswordConfirm, value);
            RefreshPasswordValidation();
        }
    }

    public string AdminPassword
    {
        get => _adminPassword;
        set
        {
            this.RaiseAndSetIfChanged(ref _adminPassword, value);
            RefreshPasswordValidation();
        }
    }

    public string AdminPasswordConfirm
    {
        get => _adminPasswordConfirm;
        set
        {
            this.RaiseAndSetIfChanged(ref _adminPasswordConfirm, value);
            RefreshPasswordValidation();
        }
    }

    public string DeckPassword
    {
        get => _deckPassword;
        set
        {
            this.RaiseAndSetIfChanged(ref _deckPassword, value);
            RefreshPasswordValidation();
        }
    }

    public string DeckPasswordConfirm
    {
        get => _deckPasswordConfirm;
        set
        {
            this.RaiseAndSetIfChanged(ref _deckPasswordConfirm, value);
            RefreshPasswordValidation();
        }
    }

    /// <summary>
    /// An empty field is neither valid nor invalid, so no mark shows before typing; "abc" shows
    /// invalid and "abcd" shows valid.
    /// </summary>
    public bool EntryPasswordShowsValid => EntryPassword.Length >= MinPasswordLength;

    public bool EntryPasswordShowsInvalid => EntryPassword.Length > 0 && EntryPassword.Length < MinPasswordLength;

    /// <summary>
    /// A matching confirmation still counts as not valid while the password itself is too short, so
    /// "ab" typed in both fields marks the confirmation invalid.
    /// </summary>
    public bool EntryPasswordConfirmShowsValid =>
        EntryPasswordConfirm.Length > 0
        && EntryPasswordConfirm == EntryPassword
        && EntryPassword.Length >= MinPasswordLength;

    /// <summary>
    /// The invalid mark needs at least one typed character, so an empty confirmation shows no mark
    /// even when it differs from the password.
    /// </summary>
    public bool EntryPasswordConfirmShowsInvalid =>
        EntryPasswordConfirm.Length > 0 && !EntryPasswordConfirmShowsValid;

    public bool AdminPasswordShowsValid => AdminPassword.Length >= MinPasswordLength;

    public bool AdminPasswordShowsInvalid => AdminPassword.Length > 0 && AdminPassword.Length < MinPasswordLength;

    public bool AdminPasswordConfirmShowsValid =>
        AdminPasswordConfirm.Length > 0
        && AdminPasswordConfirm == AdminPassword
        && AdminPassword.Length >= MinPasswordLength;

    public bool AdminPasswordConfirmShowsInvalid =>
        AdminPasswordConfirm.Length > 0 && !AdminPasswordConfirmShowsValid;

    public bool DeckPasswordShowsValid => DeckPassword.Length >= MinPasswordLength;

    public bool DeckPasswordShowsInvalid => DeckPassword.Length > 0 && DeckPassword.Length < MinPasswordLength;

    public bool DeckPasswordConfirmShowsValid =>
        DeckPasswordConfirm.Length > 0
        && DeckPasswordConfirm == DeckPassword
        && DeckPassword.Length >= MinPasswordLength;

    public bool DeckPasswordConfirmShowsInvalid =>
        DeckPasswordConfirm.Length > 0 && !DeckPasswordConfirmShowsValid;

    public void ClearMessages()
    {
        ErrorMessage = string.Empty;
        WarningMessage = string.Empty;
    }

    /// <summary>
    /// Each confirmation field is filled from the same draft value as its password, so a step
    /// reloaded from the draft shows matching pairs. Every setter call triggers a validation
    /// refresh. Messages are cleared last so no error or warning from an earlier save attempt stays
    /// visible.
    /// </summary>
    public void LoadFromDraft(FirstRunSetupDraft draft)
    {
        EntryPassword = draft.EntryPassword;
        EntryPasswordConfirm = draft.EntryPassword;
        AdminPassword = draft.AdminPassword;
        AdminPasswordConfirm = draft.AdminPassword;
        DeckPassword = draft.DeckPassword;
        DeckPasswordConfirm = draft.DeckPassword;
        ClearMessages();
    }

    /// <summary>
    /// Checks run in a fixed order: Entry length, Entry match, then Admin, then Deck. Only the
    /// first failure is reported. For example, with Entry "abcd" and confirmation "abce" and Admin
    /// "ab", only the Entry mismatch message appears. Each Invalid result returns before the draft
    /// is touched.
    /// </summary>
    public GetStartedStepSaveResult TrySaveToDraft(FirstRunSetupDraft draft)
    {
        ClearMessages();

        if (EntryPassword.Length < MinPasswordLength)
        {
            ErrorMessage = $"Entry password must be at least {MinPasswordLength} characters long.";
            return GetStartedStepSaveResult.Invalid;
        }

        if (EntryPassword != EntryPasswordConfirm)
        {
            ErrorMessage = "Entry password confirmation does not match.";
            return GetStartedStepSaveResult.Invalid;
        }

        if (AdminPassword.Length < MinPasswordLength)
        {
            ErrorMessage = $"Admin password must be at least {MinPasswordLength} characters long.";
            return GetStartedStepSaveResult.Invalid;
        }

        if (AdminPassword != AdminPasswordConfirm)
        {
            ErrorMessage = "Admin password confirmation does not match.";
            return GetStartedStepSaveResult.Invalid;
        }

        if (DeckPassword.Length < MinPasswordLength)
        {
            ErrorMessage = $"Deck password must be at least {MinPasswordLength} characters long.";
            return GetStartedStepSaveResult.Invalid;
        }

        if (DeckPassword != DeckPasswordConfirm)
        {
            ErrorMessage = "Deck password confirmation does not match.";
            return GetStartedStepSaveResult.Invalid;
        }

        // The draft is written only after all six checks pass, and before the warning check, so a
        // ValidWithWarning result has also already saved the passwords.
        draft.EntryPassword = EntryPassword;
        draft.AdminPassword = AdminPassword;
        draft.DeckPassword = DeckPassword;

        // Only Entry and Admin are compared. A Deck password equal to either of them gives no
        // warning. The == operator compares strings ordinally and case-sensitively, so "Pass" and
        // "pass" do not count as identical.
        if (EntryPassword == AdminPassword)
        {
            WarningMessage = "Entry and Admin passwords are identical. Consider using different passwords for better security.";
            return GetStartedStepSaveResult.ValidWithWarning;
        }

        return GetStartedStepSaveResult.Valid;
    }

    /// <summary>
    /// All twelve flags are raised whichever field changed, because each confirmation flag depends
    /// on both its own field and the password field.
    /// </summary>
    private void RefreshPasswordValidation()
    {
        this.RaisePropertyChanged(nameof(EntryPasswordShowsValid));
        this.RaisePropertyChanged(nameof(EntryPasswordShowsInvalid));
        this.RaisePropertyChanged(nameof(EntryPasswordConfirmShowsValid));
        this.RaisePropertyChanged(nameof(EntryPasswordConfirmShowsInvalid));
        this.RaisePropertyChanged(nameof(AdminPasswordShowsValid));
        this.RaisePropertyChanged(nameof(AdminPasswordShowsInvalid));
        this.RaisePropertyChanged(nameof(AdminPasswordConfirmShowsValid));
        this.RaisePropertyChanged(nameof(AdminPasswordConfirmShowsInvalid));
        this.RaisePropertyChanged(nameof(DeckPasswordShowsValid));
        this.RaisePropertyChanged(nameof(DeckPasswordShowsInvalid));
        this.RaisePropertyChanged(nameof(DeckPasswordConfirmShowsValid));
        this.RaisePropertyChanged(nameof(DeckPasswordConfirmShowsInvalid));
    }
}
