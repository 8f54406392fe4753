/*
 * Holds the state behind the household create/edit window: address and contact fields, the member
 * list and the tab selection. The parameterless constructor uses DummyHouseholdStore,
 * DummyMainWindowViewModel and DummyManageHouseholdsViewModel instances and a profile holding one
 * blank member. It copies that member into the bound Members collection and creates the commands,
 * and Edit, Remove and Set Primary are enabled only while a member is selected. Members[0] of the
 * profile is treated as the primary member, both by NeedsPrimaryDob and by the rule that Set
 * Primary is disabled for that member.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using PantryDeskCore.Models;
using ReactiveUI;
using PantryDeskApp.Services;

namespace PantryDeskApp.ViewModels;

public sealed partial class HouseholdProfileViewModel : ViewModelBase
{
    private readonly IHouseholdStore       _store;
    private readonly IMainWindowViewModel  _mainWindow;
    private readonly IManageHouseholdsViewModel _manageHouseholds;
    private readonly HouseholdProfile      _profile;

    private string? _householdCode;
    private string? _primaryMemberName;
    private HouseholdMember? _selectedMember;

    public HouseholdProfileViewModel()
    {
        _store = new DummyHouseholdStore();
        _mainWindow = new DummyMainWindowViewModel();
        _manageHouseholds = new DummyManageHouseholdsViewModel();
        // The profile starts with one default member, so the Members[0] lookups below have an
        // entry at construction.
        _profile = new HouseholdProfile { Members = new() { new HouseholdMember() } };

        StreetField = new StreetAddressAutocompleteViewModel();
        CityZip = new CityZipAutocompleteViewModel();

        // Members is the bound collection shown in the list, and only this first profile member is
        // copied into it here.
        Members.Add(_profile.Members[0]);

        AddMemberCommand     = ReactiveCommand.Create(ShowAddMember, HasNoUncheckedMembers);
        EditMemberCommand    = ReactiveCommand.Create(ShowEditMember,    this.WhenAnyValue(x => x.SelectedMember).Select(m => m is not null));
        RemoveMemberCommand  = ReactiveCommand.Create(RemoveSelectedMember, this.WhenAnyValue(x => x.SelectedMember).Select(m => m is not null));
        // Set Primary is refused for the member already at index 0 of the profile, since that
        // member is the primary.
        SetPrimaryCommand    = ReactiveCommand.Create(SetSelectedAsPrimary,  this.WhenAnyValue(x => x.SelectedMember).Select(m => m is not null && m != _profile.Members[0]));
        SaveCommand          = ReactiveCommand.Create(SaveChanges);
        CancelCommand        = ReactiveCommand.Create(Close);

        SwitchTabCommand = ReactiveCommand.Create<string>(SwitchTab);

        PropertyChanged += OnOwnPropertyChanged;
        UpdateActiveTabContent();
    }

    public void Activate() { }

    public void Deactivate() { }

    // ── Address and contact fields ──────────────────────────────

    public StreetAddressAutocompleteViewModel StreetField { get; }
    public CityZipAutocompleteViewModel CityZip { get; }
    public string? Unit { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }

    public string? SaveErrorMessage { get; set; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public string ModalTitle => IsNewHousehold ? "Create Household" : "Edit Household";

    // ── Tab navigation ────────────────────────────────────────────

    /// <summary>True when the primary member has no date of birth.</summary>
    public bool NeedsPrimaryDob =>
        _profile.Members.Count == 0 ||
        _profile.Members[0].Birthday is null ||
        _profile.Members[0].Birthday is DateOnly d && d == default;

    /// <summary>
    /// The service-history and ID-cards flags below are fixed at false, so those tabs never report
    /// as active.
    /// </summary>
    public bool IsProfileTabActive            => CurrentTabContent == ProfileTabContent;
    public bool IsNotesTabActive              => _currentTabContent is HouseholdNotesViewModel;
    public bool IsServiceHistoryTabActive     => false;
    public bool IsNewHousehold                 => _isNewHousehold;
    public bool IsIdCardsTabActive            => false;

    public string? HouseholdCode
    {
        get => _householdCode;
        set => this.RaiseAndSetIfChanged(ref _householdCode, value);
    }
    public string? PrimaryMemberName
    {
        get => _primaryMemberName;
        set => this.RaiseAndSetIfChanged(ref _primaryMemberName, value);
    }
    public ObservableCollection<HouseholdMember> Members { get; } = new();

    public HouseholdMember? SelectedMember
    {
        get => _selectedMember;
        // Only this class can change the selection. Each change re-evaluates the Edit, Remove and
        // Set Primary enable conditions built in the constructor.
        private set => this.RaiseAndSetIfChanged(ref _selectedMember, value);
    }
    /// <summary>
    /// Evaluated from Members on each read rather than stored.
    /// </summary>
    public bool HasMembers => Members.Any();

    public ReactiveCommand<Unit, Unit> AddMemberCommand      { get; }
    public ReactiveCommand<Unit, Unit> EditMemberCommand     { get; }
    public ReactiveCommand<Unit, Unit> RemoveMemberCommand   { get; }
    public ReactiveCommand<Unit, Unit> SetPrimaryCommand     { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand           { get; }

    public HouseholdNotesViewModel NotesTab { get; }
    public ReactiveCommand<string, Unit> SwitchTabCommand { get; }

    // ── Helpers ───────────────────────────────────────────────────

    private static string? NullIfEmpty(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Trims and title-cases using the invariant culture, and returns null for blank input.
    /// Example: "  mary smith " becomes "Mary Smith", while an all-caps word such as "NE" is left
    /// as it is, because ToTitleCase keeps all-uppercase words.
    /// </summary>
    private static string? TitleCaseOrNull(string? s)
        => string.IsNullOrWhiteSpace(s) ? null :
           System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.Trim());
}
