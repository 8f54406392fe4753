/*
 * Runs a modal editor for one household member, covering name, birthday, race checkboxes, veteran
 * status and disabled status, and hands the result to callers through the `Completion` task.
 * `ForAdd` and `ForEdit` choose the mode and the household id to leave out of duplicate lookups.
 * The constructor loads any existing values and then links the race checkboxes so that "Not
 * Specified" and the specific categories clear each other. Saving trims and checks both names,
 * then builds a `HouseholdMember` and searches the database for a member with the same name. If
 * one is found, a duplicate modal decides whether the member or null completes the task. Cancel
 * and forced close complete with null, and `TrySetResult` keeps only the first result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>Add or edit a household member in a modal card editor.</summary>
public sealed class HouseholdMemberEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by the race, veteran and disabled choices, and saved as-is when nothing specific is
    /// chosen.
    /// </summary>
    private const string NotSpecifiedLabel = "Not Specified";

    private static readonly string[] OmbRaceCategories =
    [
        "American Indian or Alaska Native",
        "Asian",
        "Black or African American",
        "Hispanic or Latino",
        "Middle Eastern or North African",
        "Native Hawaiian or Pacific Islander",
        "White",
    ];

    private readonly AppViewModel _app;
    private readonly int _existingId;
    private readonly bool _existingIsPrimary;
    /// <summary>
    /// Asynchronous continuations keep awaiting code from running inline inside `TrySetResult`, for
    /// example in the middle of the save command handler.
    /// </summary>
    private readonly TaskCompletionSource<HouseholdMember?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly int? _excludeHouseholdId;
    private readonly RaceCheckboxItem _notSpecifiedOption;
    /// <summary>
    /// Set while this class changes checkbox states itself, so the exclusion subscriptions ignore
    /// those changes instead of reacting to them.
    /// </summary>
    private bool _syncingRaceChecks;
    private DateTimeOffset _birthday = DateTimeOffset.Now;
    private string _selectedVeteranStatus = NotSpecifiedLabel;
    private string _selectedDisabledStatus = NotSpecifiedLabel;
    private string _validationMessage = string.Empty;

    private HouseholdMemberEditorViewModel(
        AppViewModel app,
        EditorMode mode,
        HouseholdMember? existing,
        int? excludeHouseholdId,
        IReadOnlyList<HouseholdMember> siblingMembers)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        Mode = mode;
        _existingId = existing?.Id ?? 0;
        _existingIsPrimary = existing?.IsPrimary ?? false;
        // Zero or negative ids become null, so the duplicate lookup leaves out no household:
        // `ForAdd` with 0 gives null, and with 42 gives 42.
        _excludeHouseholdId = excludeHouseholdId is > 0 ? excludeHouseholdId : null;

        OmbRaceOptions = new ObservableCollection<RaceCheckboxItem>(
            OmbRaceCategories.Select(c => new RaceCheckboxItem(c)));
        _notSpecifiedOption = new RaceCheckboxItem(NotSpecifiedLabel);
        NotSpecifiedOption = _notSpecifiedOption;

        VeteranOptions = new ObservableCollection<string>(["Veteran", "Not Veteran", NotSpecifiedLabel]);
        DisabledOptions = new ObservableCollection<string>(["Disabled", "Not Disabled", NotSpecifiedLabel]);

        var lastNameSuggestions = BuildHouseholdLastNameSuggestions(siblingMembers);
        // The last distinct sibling last name becomes the focus name: siblings Smith, Jones, smith
        // give [Smith, Jones] and the focus Jones.
        var householdFocusName = lastNameSuggestions.Count > 0 ? lastNameSuggestions[^1] : null;
        FirstNameField = new MemberNameAutocompleteViewModel(
            NameSuggestionService.GetFirstNameSuggestions());
        LastNameField = new MemberNameAutocompleteViewModel(
            NameSuggestionService.GetLastNameSuggestions(),
            lastNameSuggestions,
            householdFocusName);

        // Initial values are set before `WireRaceCheckboxExclusion` runs, so seeding the
        // checkboxes triggers no cross-clearing.
        if (existing is not null)
        {
            FirstNameField.Text = existing.FirstName;
            LastNameField.Text = existing.LastName;
            Birthday = new DateTimeOffset(existing.Birthday);
            SelectedVeteranStatus = existing.VeteranStatus ?? NotSpecifiedLabel;
            SelectedDisabledStatus = existing.DisabledStatus ?? NotSpecifiedLabel;
            ApplyRacesToCheckboxes(existing.Races);
        }
        else
        {
            _notSpecifiedOption.IsChecked = true;
        }

        WireRaceCheckboxExclusion();

        // Runs again whenever either text changes. The texts themselves are ignored, and each
        // field is asked whether its current text can be committed. `ObserveOn` delivers
        // can-execute updates on the UI thread.
        var canSave = Observable.CombineLatest(
            FirstNameField.WhenAnyValue(x => x.Text),
            LastNameField.WhenAnyValue(x => x.Text),
            (_, _) => FirstNameField.IsCommitAllowed() && LastNameField.IsCommitAllowed())
            .ObserveOn(RxSchedulers.MainThreadScheduler);

        SaveCommand = ReactiveCommand.Create(ExecuteSave, canSave);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);
    }

    public EditorMode Mode { get; }

    public string Title => Mode == EditorMode.Edit ? "Edit Member" : "Add Member";

    public MemberNameAutocompleteViewModel FirstNameField { get; }

    public MemberNameAutocompleteViewModel LastNameField { get; }

    public DateTimeOffset Birthday
    {
        get => _birthday;
        set
        {
            this.RaiseAndSetIfChanged(ref _birthday, value);
            // `BirthdayLocal` is derived from `Birthday`, so bindings to it need their own change
            // notice.
            this.RaisePropertyChanged(nameof(BirthdayLocal));
        }
    }

    public DateTime? BirthdayLocal
    {
        get => Birthday.DateTime;
        set
        {
            // A null from a cleared date picker is ignored and the previous birthday stays.
            if (value is { } date)
            {
                // The time of day is dropped: a picked 2010-05-03 14:30 is stored as local
                // midnight on 2010-05-03.
                Birthday = new DateTimeOffset(DateTime.SpecifyKind(date.Date, DateTimeKind.Local));
            }
        }
    }

    public ObservableCollection<RaceCheckboxItem> OmbRaceOptions { get; }

    public RaceCheckboxItem NotSpecifiedOption { get; }

    /// <summary>
    /// Built again on every read, and raises no change notification of its own.
    /// </summary>
    public IReadOnlyList<string> SelectedRaces => BuildSelectedRaces();

    public string SelectedVeteranStatus
    {
        get => _selectedVeteranStatus;
        set => this.RaiseAndSetIfChanged(ref _selectedVeteranStatus, value);
    }

    public string SelectedDisabledStatus
    {
        get => _selectedDisabledStatus;
        set => this.RaiseAndSetIfChanged(ref _selectedDisabledStatus, value);
    }

    /// <summary>
    /// This editor cannot change the primary flag. It carries the existing member's value, or false
    /// when adding.
    /// </summary>
    public bool IsPrimary => _existingIsPrimary;

    public ObservableCollection<string> VeteranOptions { get; }

    public ObservableCollection<string> DisabledOptions { get; }

    public string ValidationMessage
    {
        get => _validationMessage;
        private set => this.RaiseAndSetIfChanged(ref _validationMessage, value);
    }

    public Task<HouseholdMember?> Completion => _completion.Task;

    /// <summary>Cancels a pending member editor completion when the view is released by force close.</summary>
    internal void CancelPendingCompletion()
    {
        // `TrySetResult` does nothing if save or cancel has already completed the task.
        _completion.TrySetResult(null);
    }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public static HouseholdMemberEditorViewModel ForAdd(AppViewModel app, int excludeHouseholdId, IReadOnlyList<HouseholdMember> siblingMembers) =>
        new(app, EditorMode.Add, null, excludeHouseholdId, siblingMembers);

    public static HouseholdMemberEditorViewModel ForEdit(AppViewModel app, HouseholdMember member, IReadOnlyList<HouseholdMember> siblingMembers) =>
        new(app, EditorMode.Edit, member ?? throw new ArgumentNullException(nameof(member)), member.HouseholdId, siblingMembers);

    /// <summary>
    /// Keeps the first spelling of each trimmed last name, compared without case, in sibling order,
    /// and skips blank names.
    /// </summary>
    private static List<string> BuildHouseholdLastNameSuggestions(IReadOnlyList<HouseholdMember> siblingMembers)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var suggestions = new List<string>();
        foreach (var member in siblingMembers)
        {
            var lastName = member.LastName.Trim();
            if (string.IsNullOrWhiteSpace(lastName) || !seen.Add(lastName))
            {
                continue;
            }

            suggestions.Add(lastName);
        }

        return suggestions;
    }

    /// <summary>
    /// Checking "Not Specified" clears every category, and checking any category clears "Not
    /// Specified". Unchecking changes nothing else, so all boxes can end up unchecked, which yields
    /// an empty race list.
    /// </summary>
    private void WireRaceCheckboxExclusion()
    {
        _notSpecifiedOption
            .WhenAnyValue(x => x.IsChecked)
            .Subscribe(isChecked =>
            {
                if (_syncingRaceChecks || !isChecked)
                {
                    return;
                }

                // The flag stops the category handlers from reacting while this loop unchecks
                // them.
                _syncingRaceChecks = true;
                foreach (var option in OmbRaceOptions)
                {
                    option.IsChecked = false;
                }

                _syncingRaceChecks = false;
            });

        foreach (var option in OmbRaceOptions)
        {
            option
                .WhenAnyValue(x => x.IsChecked)
                .Subscribe(isChecked =>
                {
                    if (_syncingRaceChecks || !isChecked)
                    {
                        return;
                    }

                    _syncingRaceChecks = true;
                    _notSpecifiedOption.IsChecked = false;
                    _syncingRaceChecks = false;
                });
        }
    }

    /// <summary>
    /// Matching is exact and ordinal. If the list is empty or holds only "Not Specified", only that
    /// box is checked. Any other list unchecks "Not Specified", even when no label matched a
    /// category: ["Other"] leaves every box unchecked.
    /// </summary>
    private void ApplyRacesToCheckboxes(IReadOnlyList<string> races)
    {
        _syncingRaceChecks = true;
        foreach (var option in OmbRaceOptions)
        {
            option.IsChecked = races.Contains(option.Label, StringComparer.Ordinal);
        }

        if (races.Count == 0 || races.All(r => string.Equals(r, NotSpecifiedLabel, StringComparison.Ordinal)))
        {
            _notSpecifiedOption.IsChecked = true;
            foreach (var option in OmbRaceOptions)
            {
                option.IsChecked = false;
            }
        }
        else
        {
            _notSpecifiedOption.IsChecked = false;
        }

        _syncingRaceChecks = false;
    }

    private IReadOnlyList<string> BuildSelectedRaces()
    {
        // Checked categories come back in the order of `OmbRaceCategories`.
        var selected = OmbRaceOptions.Where(o => o.IsChecked).Select(o => o.Label).ToList();
        if (selected.Count > 0)
        {
            return selected;
        }

        // "Not Specified" is returned only when no category is checked. The result is empty when
        // nothing at all is checked.
        return _notSpecifiedOption.IsChecked ? [NotSpecifiedLabel] : Array.Empty<string>();
    }

    private void ExecuteSave()
    {
        ValidationMessage = string.Empty;
        // The command is already gated by `IsCommitAllowed`, but the resolved text can still be
        // blank after trimming, hence the checks below.
        var firstName = FirstNameField.ResolveCommitText().Trim();
        var lastName = LastNameField.ResolveCommitText().Trim();
        if (string.IsNullOrWhiteSpace(firstName))
        {
            ValidationMessage = "First name is required.";
            return;
        }

        if (string.IsNullOrWhiteSpace(lastName))
        {
            ValidationMessage = "Last name is required.";
            return;
        }

        var races = BuildSelectedRaces();
        var member = new HouseholdMember
        {
            Id = _existingId,
            FirstName = firstName,
            LastName = lastName,
            Birthday = Birthday.DateTime.Date,
            IsPrimary = _existingIsPrimary,
            Races = races,
            VeteranStatus = SelectedVeteranStatus,
            DisabledStatus = SelectedDisabledStatus,
        };

        // When the duplicate modal is shown, its two callbacks complete the task later, with
        // either the member or null.
        if (TryShowMemberDuplicate(member))
        {
            return;
        }

        _completion.TrySetResult(member);
    }

    /// <summary>
    /// Returns true only when the modal was shown. Any exception from the lookup or the modal
    /// returns false, so the save goes ahead as if no duplicate existed.
    /// </summary>
    private bool TryShowMemberDuplicate(HouseholdMember member)
    {
        try
        {
            using var conn = DatabaseManager.GetConnection();
            var (duplicate, _) = HouseholdMemberRepository.FindMemberByName(
                conn,
                member.FirstName,
                member.LastName,
                _excludeHouseholdId);
            if (duplicate is null)
            {
                return false;
            }

            var householdCode = FormatHouseholdCode(duplicate);
            _app.ModalService.ShowMemberDuplicate(
                _app,
                duplicate.Id,
                householdCode,
                () => _completion.TrySetResult(member),
                () => _completion.TrySetResult(null));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ExecuteCancel()
    {
        _completion.TrySetResult(null);
    }

    /// <summary>
    /// Uses the stored code when it is not blank; otherwise pads the id to five digits, so id 42
    /// gives "H00042".
    /// </summary>
    private static string FormatHouseholdCode(Household household)
    {
        if (!string.IsNullOrWhiteSpace(household.HouseholdCode))
        {
            return household.HouseholdCode;
        }

        return $"H{household.Id:D5}";
    }
}
