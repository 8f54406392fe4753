/*
 * Backs the add-member dialog. The constructor fills the race, veteran and disability choice
 * lists, and Save is enabled only while the first name is non-blank and the birthday lies between
 * the year 1900 and today. Running Save collects the checked race labels and builds a
 * HouseholdMember into ResultMember from the bound fields, then requests that the window close.
 * Cancel only requests the close, so ResultMember stays unset.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed partial class HouseholdMemberEditorViewModel : ViewModelBase
{
    private string? _firstName;
    private DateTime? _birthdayLocal;

    public MemberNameAutocompleteViewModel LastNameField { get; }

    public HouseholdMemberEditorViewModel()
    {
        LastNameField = new MemberNameAutocompleteViewModel();

        // Adds one checkbox item per OMB race option, in the order HouseholdMember lists them.
        foreach (var r in HouseholdMember.RaceOmbOptions)
            OmbRaceOptions.Add(new RaceCheckboxItem(r));

        // The not-specified value is the first entry in each list, ahead of the agency codes, and
        // it is also the starting selection set below.
        VeteranOptions.Add(HouseholdMember.VeteranNotSpecified);
        foreach (var v in HouseholdMember.VeteranAgencyCodes)
            VeteranOptions.Add(v);

        DisabledOptions.Add(HouseholdMember.DisabledNotSpecified);
        foreach (var d in HouseholdMember.DisabledAgencyCodes)
            DisabledOptions.Add(d);

        SelectedVeteranStatus = HouseholdMember.VeteranNotSpecified;
        SelectedDisabledStatus = HouseholdMember.DisabledNotSpecified;

        // Recomputed whenever FirstName or BirthdayLocal changes. Example: a birthday in the year
        // 1899 fails the year check, and a birthday after today fails the last check, so Save
        // stays disabled in both cases. A blank or whitespace-only first name also disables it.
        var canSave = this.WhenAnyValue(
            x => x.FirstName,
            x => x.BirthdayLocal,
            (fn, bd) =>
                !string.IsNullOrWhiteSpace(fn) &&
                bd.HasValue &&
                bd.Value.Year >= 1900 &&
                bd.Value <= DateTime.Today);

        SaveCommand = ReactiveCommand.Create(() =>
        {
            // Determine race list
            var selectedRaces = new System.Collections.Generic.List<string>();
            foreach (var item in OmbRaceOptions)
            {
                if (item.IsChecked)
                    selectedRaces.Add(item.Label);
            }
            // Not Specified overrides the individual races, so checking it together with other
            // boxes still saves an empty race list.
            if (NotSpecifiedOption.IsChecked)
                selectedRaces.Clear();

            // FirstName can't be null here because canSave blocks blank names before the command
            // can run. The trim removes surrounding spaces, and a blank last name is stored as
            // null.
            ResultMember = new HouseholdMember
            {
                FirstName        = FirstName!.Trim(),
                LastName         = NullIfEmpty(LastNameField.Text),
                Birthday         = BirthdayLocal,
                Races            = selectedRaces,
                VeteranStatus    = SelectedVeteranStatus,
                DisabledStatus   = SelectedDisabledStatus,
            };

            // ResultMember is assigned before the close request, so it is already set by the time
            // the window closes.
            RequestClose();
        }, canSave);

        CancelCommand = ReactiveCommand.Create(RequestClose);
    }

    // ── Inputs (set before showing the window) ────────────────────

    public string? FamilyLastName { get; init; }

    public string ModalTitle { get; init; } = "Add Member";

    // ── Bound properties ──────────────────────────────────────────

    public string? FirstName
    {
        get => _firstName;
        set => this.RaiseAndSetIfChanged(ref _firstName, value);
    }

    public DateTime? BirthdayLocal
    {
        get => _birthdayLocal;
        set => this.RaiseAndSetIfChanged(ref _birthdayLocal, value);
    }
    public ObservableCollection<string> VeteranOptions { get; } = new();
    public string SelectedVeteranStatus { get; set; } = HouseholdMember.VeteranNotSpecified;
    public ObservableCollection<string> DisabledOptions { get; } = new();
    public string SelectedDisabledStatus { get; set; } = HouseholdMember.DisabledNotSpecified;
    public ObservableCollection<RaceCheckboxItem> OmbRaceOptions { get; } = new();
    public RaceCheckboxItem NotSpecifiedOption { get; } = new(HouseholdMember.RaceNotSpecifiedLabel);

    public string? ValidationMessage { get; set; }

    // ── Commands ──────────────────────────────────────────────────

    public ReactiveCommand<Unit, Unit> SaveCommand   { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    // ── Output ────────────────────────────────────────────────────

    /// <summary>The member to add to the parent's Members collection, or null if cancelled.</summary>
    public HouseholdMember? ResultMember { get; private set; }

    // ── Helpers ───────────────────────────────────────────────────

    private static string? NullIfEmpty(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
