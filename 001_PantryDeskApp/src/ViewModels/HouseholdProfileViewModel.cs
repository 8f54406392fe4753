/*
 * Backs the household profile dialog in two modes: editing an existing household, or adding a new
 * one. On activation it loads the household, or fetches the next household code for a new one, and
 * copies the values into editable properties while dirty tracking is paused. Members are edited as
 * a local list of copies, and service history is filtered in memory. ID card printing goes through
 * a temporary PDF and a per-household print history. Save validates the fields and writes through
 * the profile or creation service, and Completion resolves with true on a successful save and
 * false on cancel or load failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// View model for one household dialog instance; create it only through ForEdit or ForNew, since
/// the private constructor wires all commands and activation subscriptions.
/// </summary>
public sealed class HouseholdProfileViewModel : ViewModelBase
{
    private readonly AppViewModel _app;
    private readonly HouseholdProfileService _profileService = new();
    private readonly HouseholdCreationService _creationService = new();
    private readonly ServiceEventEditorService _editorService = new();
    private readonly IdCardPrintService _idCardPrintService = new();
    /// <summary>
    /// Result handed back through Completion; every exit path uses TrySetResult, so only the first
    /// outcome counts and later calls are ignored. RunContinuationsAsynchronously keeps awaiting
    /// code from running inline inside those calls.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private HouseholdProfileData? _profileData;
    /// <summary>
    /// Starts true so the view shows its loading state before LoadAsync runs; LoadAsync's finally
    /// block clears it.
    /// </summary>
    private bool _isLoading = true;
    private bool _isDirty;
    private string _activeTab = "Profile";
    private string _primaryMemberName = string.Empty;
    private string _householdCode = string.Empty;
    private string _address = string.Empty;
    private string _unit = string.Empty;
    private string _phone = string.Empty;
    private string _email = string.Empty;
    private bool _isActive = true;
    private string _eligibilityDisplay = string.Empty;
    /// <summary>
    /// Positive values are database member ids, negative values are -(index + 1) for unsaved
    /// members, and null means no selection; see GetMemberSelectionKey.
    /// </summary>
    private int? _selectedMemberKey;
    private string _statusFilter = "All";
    private string _typeFilter = "All";
    private int? _selectedServiceEventId;
    private int _cardCount = 1;
    private bool _idCardPrintStatusIsSuccess;
    private string _saveErrorMessage = string.Empty;
    private string _idCardPrintStatusMessage = string.Empty;
    private string _idCardPrintSummaryText = string.Empty;
    private bool _hasIdCardPrintHistory;
    private bool _isConfirmClearIdCardHistoryVisible;
    /// <summary>
    /// Id of the print history line waiting for delete confirmation; a non-null value is what shows
    /// the confirm prompt.
    /// </summary>
    private int? _pendingDeletePrintLineId;
    private string _idCardHistoryStatusMessage = string.Empty;
    private bool _idCardHistoryStatusIsSuccess;
    /// <summary>
    /// Set while LoadAsync copies stored values into the bound properties, so those programmatic
    /// changes do not set IsDirty.
    /// </summary>
    private bool _suppressDirtyTracking;
    /// <summary>
    /// Set while a chosen street suggestion is written into both Address and StreetField, so the
    /// field's text change is not copied back into Address a second time.
    /// </summary>
    private bool _suppressStreetSync;

    /// <summary>
    /// Display strings for the status filter; each one other than "All" is turned into a stored
    /// status by ServiceEventDisplayHelper.GetStatusFromDisplay when filtering.
    /// </summary>
    private static readonly string[] DefaultStatusFilters =
    [
        "All", "Completed", "Scheduled", "Cancelled", "No Show"
    ];

    /// <summary>
    /// Builds the child view models and commands. Data loading is deferred to WhenActivated, so a
    /// new instance holds empty values until the view activates it.
    /// </summary>
    private HouseholdProfileViewModel(AppViewModel app, int householdId, bool isNewHousehold)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        IsNewHousehold = isNewHousehold;
        HouseholdId = householdId;

        Members = new ObservableCollection<HouseholdMember>();
        AllServiceHistory = new ObservableCollection<ServiceEvent>();
        FilteredServiceHistory = new ObservableCollection<ServiceEvent>();
        StatusFilterOptions = new ObservableCollection<string>(DefaultStatusFilters);
        TypeFilterOptions = new ObservableCollection<string>(["All"]);
        CityZip = new CityZipAutocompleteViewModel();
        // The street field gets the API key provider, the cached location bias and
        // ApplyStreetSuggestionAsync as its callback for a picked suggestion.
        StreetField = new StreetAddressAutocompleteViewModel(
            GeoapifyApiKeyProvider.GetApiKey,
            GeocodeBiasService.GetCachedBias,
            ApplyStreetSuggestionAsync);
        NotesTab = new HouseholdNotesViewModel(app, householdId, isNewHousehold);
        IdCardPrintHistory = new ObservableCollection<IdCardPrintHistoryRowViewModel>();

        var hasSelectedServiceEvent = this
            .WhenAnyValue(x => x.SelectedServiceEventId)
            .Select(id => id.HasValue);
        var hasSelectedMember = this
            .WhenAnyValue(x => x.SelectedMemberKey)
            .Select(key => key.HasValue);
        // Removing a member needs a selection and at least two members, so the command can never
        // empty the list; this re-evaluates whenever the selection or Members.Count changes.
        var hasMultipleMembers = this
            .WhenAnyValue(x => x.SelectedMemberKey, x => x.Members.Count)
            .Select(t => t.Item1.HasValue && t.Item2 > 1);
        // Re-evaluated only when the selection key changes; it resolves the key to a member and
        // enables SetPrimary only for a member who is not already primary.
        var hasNonPrimarySelection = this
            .WhenAnyValue(x => x.SelectedMemberKey)
            .Select(_ => SelectedMember is { IsPrimary: false });

        AddMemberCommand = ReactiveCommand.CreateFromTask(ExecuteAddMemberAsync);
        EditMemberCommand = ReactiveCommand.CreateFromTask(ExecuteEditMemberAsync, hasSelectedMember);
        EditEventCommand = ReactiveCommand.CreateFromTask(ExecuteEditEventAsync, hasSelectedServiceEvent);
        CreateEventCommand = ReactiveCommand.CreateFromTask(ExecuteCreateEventAsync);
        RemoveMemberCommand = ReactiveCommand.Create(ExecuteRemoveMember, hasMultipleMembers);
        SetPrimaryCommand = ReactiveCommand.Create(ExecuteSetPrimary, hasNonPrimarySelection);

        // These limits mirror the clamp in CardCount, so the step buttons disable at 1 and at 8.
        var canDecrementCards = this
            .WhenAnyValue(x => x.CardCount)
            .Select(c => c > 1);
        var canIncrementCards = this
            .WhenAnyValue(x => x.CardCount)
            .Select(c => c < 8);
        DecrementCardCountCommand = ReactiveCommand.Create(
            () => { CardCount--; },
            canDecrementCards);
        IncrementCardCountCommand = ReactiveCommand.Create(
            () => { CardCount++; },
            canIncrementCards);
        PrintIdCardsCommand = ReactiveCommand.CreateFromTask(ExecutePrintIdCardsAsync);
        // Deleting a print line takes two steps: this only records the id, and
        // ConfirmDeletePrintLineCommand performs the delete.
        RequestDeletePrintLineCommand = ReactiveCommand.Create<int>(lineId => PendingDeletePrintLineId = lineId);
        var canConfirmDeletePrint = this
            .WhenAnyValue(x => x.PendingDeletePrintLineId)
            .Select(id => id.HasValue);
        ConfirmDeletePrintLineCommand = ReactiveCommand.Create(ConfirmDeletePrintLine, canConfirmDeletePrint);
        CancelDeletePrintLineCommand = ReactiveCommand.Create(() =>
        {
            PendingDeletePrintLineId = null;
        });
        // Admin-only commands follow the shell's IsAdmin value, so they enable and disable live if
        // the admin state changes while the dialog is open.
        ShowClearIdCardHistoryCommand = ReactiveCommand.Create(
            ShowClearIdCardHistoryConfirm,
            _app.Shell.WhenAnyValue(x => x.IsAdmin));
        ConfirmClearIdCardHistoryCommand = ReactiveCommand.Create(
            ConfirmClearIdCardHistory,
            _app.Shell.WhenAnyValue(x => x.IsAdmin));
        CancelClearIdCardHistoryCommand = ReactiveCommand.Create(() =>
        {
            IsConfirmClearIdCardHistoryVisible = false;
        });
        ViewPrintHistoryInAdminCommand = ReactiveCommand.Create(
            ExecuteViewPrintHistoryInAdmin,
            _app.Shell.WhenAnyValue(x => x.IsAdmin));

        SaveCommand = ReactiveCommand.CreateFromTask(ExecuteSaveAsync);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);
        SwitchTabCommand = ReactiveCommand.Create<string>(ExecuteSwitchTab);
        OpenGeoapifyAttributionCommand = ReactiveCommand.Create(() =>
            OpenAttributionUrl("https://www.geoapify.com/"));
        OpenOsmAttributionCommand = ReactiveCommand.Create(() =>
            OpenAttributionUrl("https://www.openstreetmap.org/copyright"));

        // Runs on every activation: it starts a background bias refresh, loads the data, mirrors
        // typing in the street field into Address and starts dirty tracking. Everything is
        // disposed on deactivation.
        this.WhenActivated(disposables =>
        {
            GeocodeBiasService.RefreshBiasInBackground();
            // FromAsync starts LoadAsync when subscribed, and ObserveOn brings its completion back
            // to the UI scheduler.
            disposables.Add(Observable.FromAsync(LoadAsync)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe());

            // Skip(1) drops the value WhenAnyValue emits on subscription, so only later edits in
            // the street field overwrite Address.
            disposables.Add(StreetField.WhenAnyValue(x => x.Text)
                .Skip(1)
                .Subscribe(text =>
                {
                    if (!_suppressStreetSync)
                    {
                        Address = text ?? string.Empty;
                    }
                }));
            TrackDirty(disposables);
        });
    }

    /// <summary>
    /// Edit mode: LoadAsync will load this id and Save updates the existing record.
    /// </summary>
    public static HouseholdProfileViewModel ForEdit(AppViewModel app, int householdId)
    {
        return new HouseholdProfileViewModel(app, householdId, isNewHousehold: false);
    }

    /// <summary>
    /// New mode uses household id 0, which also serves as the exclude id when the duplicate address
    /// check runs.
    /// </summary>
    public static HouseholdProfileViewModel ForNew(AppViewModel app)
    {
        return new HouseholdProfileViewModel(app, 0, isNewHousehold: true);
    }

    public bool IsNewHousehold { get; }

    public string ModalTitle => IsNewHousehold ? "Add Household" : "Household Profile";

    public int HouseholdId { get; }

    public HouseholdProfileData? ProfileData
    {
        get => _profileData;
        private set => this.RaiseAndSetIfChanged(ref _profileData, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set => this.RaiseAndSetIfChanged(ref _isDirty, value);
    }

    /// <summary>
    /// The four Is…TabActive flags are computed from this value, so each change raises all of them.
    /// </summary>
    public string ActiveTab
    {
        get => _activeTab;
        private set
        {
            this.RaiseAndSetIfChanged(ref _activeTab, value);
            this.RaisePropertyChanged(nameof(IsProfileTabActive));
            this.RaisePropertyChanged(nameof(IsNotesTabActive));
            this.RaisePropertyChanged(nameof(IsServiceHistoryTabActive));
            this.RaisePropertyChanged(nameof(IsIdCardsTabActive));
        }
    }

    public bool IsProfileTabActive => ActiveTab == "Profile";
    public bool IsNotesTabActive => ActiveTab == "Notes";
    public bool IsServiceHistoryTabActive => ActiveTab == "ServiceHistory";
    public bool IsIdCardsTabActive => ActiveTab == "IdCards";

    public string PrimaryMemberName
    {
        get => _primaryMemberName;
        private set => this.RaiseAndSetIfChanged(ref _primaryMemberName, value);
    }

    public string HouseholdCode
    {
        get => _householdCode;
        private set => this.RaiseAndSetIfChanged(ref _householdCode, value);
    }

    public ObservableCollection<HouseholdMember> Members { get; }

    /// <summary>Stable identity for DataGrid selection (new members use negative index until save).</summary>
    public int? SelectedMemberKey
    {
        get => _selectedMemberKey;
        private set => this.RaiseAndSetIfChanged(ref _selectedMemberKey, value);
    }

    /// <summary>
    /// Resolved again from the key on every read, so after Members items are replaced the getter
    /// returns the current instance, not a stale one.
    /// </summary>
    public HouseholdMember? SelectedMember => ResolveSelectedMember(_selectedMemberKey);

    public int? SelectedServiceEventId
    {
        get => _selectedServiceEventId;
        private set => this.RaiseAndSetIfChanged(ref _selectedServiceEventId, value);
    }

    /// <summary>
    /// Looked up only among the filtered events, so an event hidden by the filters cannot be the
    /// selected event.
    /// </summary>
    public ServiceEvent? SelectedServiceEvent =>
        _selectedServiceEventId is int id ? FilteredServiceHistory.FirstOrDefault(e => e.Id == id) : null;

    public void SelectMember(HouseholdMember? member)
    {
        SelectMemberKey(member is not null ? GetMemberSelectionKey(member) : null);
    }

    public void ClearMemberSelection()
    {
        SelectMemberKey(null);
    }

    /// <summary>
    /// When the id is unchanged it still raises SelectedServiceEvent, because the list may have
    /// been rebuilt and now hold a different object for that id.
    /// </summary>
    public void SelectServiceEvent(int? serviceEventId)
    {
        if (_selectedServiceEventId == serviceEventId)
        {
            this.RaisePropertyChanged(nameof(SelectedServiceEvent));
            return;
        }

        SelectedServiceEventId = serviceEventId;
        this.RaisePropertyChanged(nameof(SelectedServiceEvent));
    }

    public void ClearServiceEventSelection()
    {
        SelectServiceEvent(null);
    }

    public CityZipAutocompleteViewModel CityZip { get; }
    public StreetAddressAutocompleteViewModel StreetField { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenGeoapifyAttributionCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenOsmAttributionCommand { get; }

    public HouseholdNotesViewModel NotesTab { get; }

    public string Address
    {
        get => _address;
        set => this.RaiseAndSetIfChanged(ref _address, value);
    }

    public string Unit
    {
        get => _unit;
        set => this.RaiseAndSetIfChanged(ref _unit, value);
    }

    public string Phone
    {
        get => _phone;
        set => this.RaiseAndSetIfChanged(ref _phone, value);
    }

    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            this.RaiseAndSetIfChanged(ref _isActive, value);
            this.RaisePropertyChanged(nameof(StatusDisplay));
        }
    }

    public string StatusDisplay => IsActive ? "Active" : "Inactive";

    public string EligibilityDisplay
    {
        get => _eligibilityDisplay;
        private set => this.RaiseAndSetIfChanged(ref _eligibilityDisplay, value);
    }

    public bool HasMembers => Members.Count > 0;

    public ObservableCollection<ServiceEvent> AllServiceHistory { get; }
    public ObservableCollection<ServiceEvent> FilteredServiceHistory { get; }

    public bool HasFilteredServiceHistory => FilteredServiceHistory.Count > 0;

    public bool HasAnyServiceHistory => AllServiceHistory.Count > 0;

    /// <summary>
    /// True when either filter is anything other than "All"; the comparison is ordinal and
    /// therefore case-sensitive.
    /// </summary>
    public bool IsServiceHistoryFilterActive =>
        !string.Equals(StatusFilter, "All", StringComparison.Ordinal)
        || !string.Equals(TypeFilter, "All", StringComparison.Ordinal);

    /// <summary>
    /// Lets the view tell an empty result caused by filtering apart from a household with no
    /// history at all.
    /// </summary>
    public bool IsProfileServiceHistoryFiltered => IsServiceHistoryFilterActive && HasAnyServiceHistory;

    /// <summary>
    /// Each change re-filters the history at once and raises the two properties derived from the
    /// filter state.
    /// </summary>
    public string StatusFilter
    {
        get => _statusFilter;
        set
        {
            this.RaiseAndSetIfChanged(ref _statusFilter, value);
            this.RaisePropertyChanged(nameof(IsServiceHistoryFilterActive));
            this.RaisePropertyChanged(nameof(IsProfileServiceHistoryFiltered));
            ApplyServiceHistoryFilters();
        }
    }

    public string TypeFilter
    {
        get => _typeFilter;
        set
        {
            this.RaiseAndSetIfChanged(ref _typeFilter, value);
            this.RaisePropertyChanged(nameof(IsServiceHistoryFilterActive));
            this.RaisePropertyChanged(nameof(IsProfileServiceHistoryFiltered));
            ApplyServiceHistoryFilters();
        }
    }

    public ObservableCollection<string> StatusFilterOptions { get; }
    public ObservableCollection<string> TypeFilterOptions { get; }

    /// <summary>
    /// Clamped into 1..8 on every set, so 0 stores 1 and 12 stores 8.
    /// </summary>
    public int CardCount
    {
        get => _cardCount;
        set => this.RaiseAndSetIfChanged(ref _cardCount, Math.Clamp(value, 1, 8));
    }

    public string SaveErrorMessage
    {
        get => _saveErrorMessage;
        private set => this.RaiseAndSetIfChanged(ref _saveErrorMessage, value);
    }

    public string IdCardPrintStatusMessage
    {
        get => _idCardPrintStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _idCardPrintStatusMessage, value);
    }

    public bool IdCardPrintStatusIsSuccess
    {
        get => _idCardPrintStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _idCardPrintStatusIsSuccess, value);
    }

    public ObservableCollection<IdCardPrintHistoryRowViewModel> IdCardPrintHistory { get; }

    public string IdCardPrintSummaryText
    {
        get => _idCardPrintSummaryText;
        private set => this.RaiseAndSetIfChanged(ref _idCardPrintSummaryText, value);
    }

    public bool HasIdCardPrintHistory
    {
        get => _hasIdCardPrintHistory;
        private set => this.RaiseAndSetIfChanged(ref _hasIdCardPrintHistory, value);
    }

    public bool IsConfirmClearIdCardHistoryVisible
    {
        get => _isConfirmClearIdCardHistoryVisible;
        private set => this.RaiseAndSetIfChanged(ref _isConfirmClearIdCardHistoryVisible, value);
    }

    /// <summary>
    /// The setter also raises IsConfirmDeletePrintLineVisible, since that value is derived from
    /// this id.
    /// </summary>
    public int? PendingDeletePrintLineId
    {
        get => _pendingDeletePrintLineId;
        private set
        {
            this.RaiseAndSetIfChanged(ref _pendingDeletePrintLineId, value);
            this.RaisePropertyChanged(nameof(IsConfirmDeletePrintLineVisible));
        }
    }

    public bool IsConfirmDeletePrintLineVisible => PendingDeletePrintLineId.HasValue;

    public string IdCardHistoryStatusMessage
    {
        get => _idCardHistoryStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _idCardHistoryStatusMessage, value);
    }

    public bool IdCardHistoryStatusIsSuccess
    {
        get => _idCardHistoryStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _idCardHistoryStatusIsSuccess, value);
    }

    /// <summary>
    /// Read live from the shell on every access, not cached.
    /// </summary>
    public bool IsAdmin => _app.Shell.IsAdmin;

    /// <summary>
    /// The task that callers await for the dialog outcome: true after a successful save, false on
    /// cancel, a not-found household or a load error.
    /// </summary>
    public Task<bool> Completion => _completion.Task;

    /// <summary>
    /// Resolves Completion with false unless a result has already been set.
    /// </summary>
    internal void CancelPendingCompletion()
    {
        _completion.TrySetResult(false);
    }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddMemberCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> EditMemberCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> EditEventCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CreateEventCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RemoveMemberCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SetPrimaryCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DecrementCardCountCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> IncrementCardCountCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PrintIdCardsCommand { get; }
    public ReactiveCommand<int, System.Reactive.Unit> RequestDeletePrintLineCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ConfirmDeletePrintLineCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelDeletePrintLineCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ShowClearIdCardHistoryCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ConfirmClearIdCardHistoryCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelClearIdCardHistoryCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ViewPrintHistoryInAdminCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }
    public ReactiveCommand<string, System.Reactive.Unit> SwitchTabCommand { get; }

    /// <summary>
    /// Events with no scheduled member, or whose member is no longer in Members, fall back to the
    /// primary name. A non-primary member named Ana in the household whose primary is Lee shows as
    /// "Ana • Lee Household".
    /// </summary>
    public string FormatServiceHistoryMember(ServiceEvent evt)
    {
        if (!evt.ScheduledForMemberId.HasValue)
        {
            return PrimaryMemberName;
        }

        var member = Members.FirstOrDefault(m => m.Id == evt.ScheduledForMemberId.Value);
        if (member is null)
        {
            return PrimaryMemberName;
        }

        if (!member.IsPrimary)
        {
            return $"{member.FullName} • {PrimaryMemberName} Household";
        }

        return member.FullName;
    }

    /// <summary>
    /// Joins the display event type and the visit type, for example "Pantry Visit - Walk-in" style
    /// text; with a blank visit type only the event type is shown.
    /// </summary>
    public string FormatServiceHistoryType(ServiceEvent evt)
    {
        var eventType = ServiceEventDisplayHelper.FormatEventTypeForDisplay(evt.EventType);
        if (!string.IsNullOrWhiteSpace(evt.VisitType))
        {
            return $"{eventType} - {evt.VisitType}";
        }

        return eventType;
    }

    /// <summary>
    /// Marks the form dirty on later changes to the contact fields or the city, ZIP and state
    /// fields. Skip(1) ignores the value each WhenAnyValue emits on subscribe. Member and primary
    /// changes set IsDirty directly in their own handlers.
    /// </summary>
    private void TrackDirty(CompositeDisposable disposables)
    {
        disposables.Add(this.WhenAnyValue(
                x => x.Address,
                x => x.Unit,
                x => x.Phone,
                x => x.Email)
            .Skip(1)
            .Subscribe(_ => MarkDirty()));

        disposables.Add(CityZip.WhenAnyValue(
                x => x.CityText,
                x => x.ZipText,
                x => x.StateText)
            .Skip(1)
            .Subscribe(_ => MarkDirty()));
    }

    /// <summary>
    /// Ignored while _suppressDirtyTracking is set, so changes made by LoadAsync do not count as
    /// user edits.
    /// </summary>
    private void MarkDirty()
    {
        if (!_suppressDirtyTracking)
        {
            IsDirty = true;
        }
    }

    /// <summary>
    /// Both modes clear and rebuild state here. The finally block always turns dirty suppression
    /// off and clears IsLoading, including after the early returns.
    /// </summary>
    private async Task LoadAsync()
    {
        IsLoading = true;
        SaveErrorMessage = string.Empty;
        try
        {
            if (IsNewHousehold)
            {
                // In new mode only defaults are filled in: the next household code ("—" when none
                // comes back), a placeholder primary name, a default state and empty lists.
                _suppressDirtyTracking = true;
                var nextCode = await _creationService.GetNextHouseholdCodeAsync().ConfigureAwait(true);
                HouseholdCode = string.IsNullOrEmpty(nextCode) ? "—" : nextCode;
                PrimaryMemberName = "—";
                CityZip.StateText = "WA";
                Members.Clear();
                AllServiceHistory.Clear();
                FilteredServiceHistory.Clear();
                NotifyMembersListStateChanged();
                NotifyServiceHistoryListStateChanged();
                IsDirty = false;
                return;
            }

            // Awaited with ConfigureAwait(true) so the property and collection updates that follow
            // run on the UI context.
            var data = await _profileService.LoadAsync(HouseholdId).ConfigureAwait(true);
            // A missing household completes the dialog with false right away; the message stays in
            // SaveErrorMessage.
            if (data is null)
            {
                SaveErrorMessage = "Household not found.";
                _completion.TrySetResult(false);
                return;
            }

            // Suppression goes on only after a successful load, just before the fields are filled.
            _suppressDirtyTracking = true;
            ProfileData = data;
            var household = data.Household;
            PrimaryMemberName = household.PrimaryName ?? string.Empty;
            HouseholdCode = household.HouseholdCode ?? string.Empty;
            Address = AddressHelper.ToDisplayTitleCase(household.Address1);
            StreetField.SetTextWithoutFetch(Address);
            Unit = AddressHelper.ToDisplayTitleCase(household.Unit);
            Phone = household.Phone ?? string.Empty;
            Email = household.Email ?? string.Empty;
            IsActive = household.IsActive;
            CityZip.SetFromHousehold(household.City, household.Zip);
            CityZip.StateText = AddressHelper.ToDisplayState(household.State);

            Members.Clear();
            // Members are copied, so edits in the dialog do not touch ProfileData.Members until
            // Save writes the list back onto the household.
            foreach (var member in data.Members.Select(CloneMember))
            {
                Members.Add(member);
            }

            AllServiceHistory.Clear();
            foreach (var evt in data.ServiceHistory)
            {
                AllServiceHistory.Add(evt);
            }

            RefreshTypeFilterOptions();
            NotifyMembersListStateChanged();
            ApplyServiceHistoryFilters();
            // Starts with one card per member within 1..8: 3 members gives 3, no members gives 1
            // and 10 members gives 8.
            CardCount = Math.Clamp(Members.Count, 1, 8);
            EligibilityDisplay = ComputeEligibilityDisplay();
            IsDirty = false;
        }
        catch (Exception ex)
        {
            SaveErrorMessage = ex.Message;
            _completion.TrySetResult(false);
        }
        finally
        {
            // Cleared here, not at each return, so a thrown exception cannot leave dirty tracking
            // switched off.
            _suppressDirtyTracking = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Synchronous database call for this month's eligibility text; any failure gives an empty
    /// string instead of failing the load.
    /// </summary>
    private string ComputeEligibilityDisplay()
    {
        try
        {
            using var connection = DatabaseManager.GetConnection();
            return EligibilityService.GetEligibilityDisplayText(
                EligibilityService.IsEligibleThisMonth(connection, HouseholdId, DateTime.Today));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Rebuilds the type options from the loaded history: "All" first, then each display type once,
    /// compared and sorted case-insensitively.
    /// </summary>
    private void RefreshTypeFilterOptions()
    {
        var types = AllServiceHistory
            .Select(e => ServiceEventDisplayHelper.FormatEventTypeForDisplay(e.EventType))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();

        TypeFilterOptions.Clear();
        TypeFilterOptions.Add("All");
        foreach (var type in types)
        {
            TypeFilterOptions.Add(type);
        }

        // If the selected type no longer exists, resetting to "All" goes through the TypeFilter
        // setter, which re-runs the filter.
        if (!TypeFilterOptions.Contains(TypeFilter))
        {
            TypeFilter = "All";
        }
    }

    /// <summary>
    /// Rebuilds FilteredServiceHistory from AllServiceHistory. Status is matched after converting
    /// the display text to the stored value, and type is matched case-insensitively after
    /// converting to the stored type.
    /// </summary>
    private void ApplyServiceHistoryFilters()
    {
        var statusFilter = StatusFilter;
        var typeFilter = TypeFilter;
        var internalTypeFilter = ServiceEventDisplayHelper.GetEventTypeFromDisplay(typeFilter);
        var previousSelectionId = _selectedServiceEventId;

        FilteredServiceHistory.Clear();
        foreach (var evt in AllServiceHistory.Where(e =>
                     (statusFilter == "All"
                      || e.EventStatus == ServiceEventDisplayHelper.GetStatusFromDisplay(statusFilter))
                     && (typeFilter == "All"
                         || string.Equals(
                             e.EventType,
                             internalTypeFilter,
                             StringComparison.OrdinalIgnoreCase))))
        {
            FilteredServiceHistory.Add(evt);
        }

        NotifyServiceHistoryListStateChanged();

        // Keeps the service event selection only while that event is still visible: if event 42 is
        // selected and the status filter changes to one event 42 does not match, the selection is
        // cleared.
        if (previousSelectionId is null)
        {
            return;
        }

        var stillVisible = FilteredServiceHistory.FirstOrDefault(e => e.Id == previousSelectionId.Value);
        SelectServiceEvent(stillVisible?.Id);
    }

    /// <summary>
    /// Raises SelectedMember even when the key is unchanged, because the member behind the same key
    /// may have been replaced.
    /// </summary>
    private void SelectMemberKey(int? selectionKey)
    {
        if (_selectedMemberKey == selectionKey)
        {
            this.RaisePropertyChanged(nameof(SelectedMember));
            return;
        }

        SelectedMemberKey = selectionKey;
        this.RaisePropertyChanged(nameof(SelectedMember));
    }

    /// <summary>
    /// Saved members use their id. An unsaved member (id 0 or less) at index 2 gets -3, and a
    /// member not found in the list gets 0, which ResolveSelectedMember treats as no selection.
    /// </summary>
    private static int GetMemberSelectionKey(HouseholdMember member, IList<HouseholdMember> members)
    {
        if (member.Id > 0)
        {
            return member.Id;
        }

        var index = members.IndexOf(member);

        return index < 0 ? 0 : -(index + 1);
    }

    private int GetMemberSelectionKey(HouseholdMember member) =>
        GetMemberSelectionKey(member, Members);

    /// <summary>
    /// Reverses GetMemberSelectionKey: a positive key is looked up by member id, and a negative key
    /// becomes an index, so -3 becomes index 2. An index outside the list returns null.
    /// </summary>
    private HouseholdMember? ResolveSelectedMember(int? selectionKey)
    {
        if (selectionKey is null or 0)
        {
            return null;
        }

        if (selectionKey > 0)
        {
            return Members.FirstOrDefault(m => m.Id == selectionKey.Value);
        }

        var index = -selectionKey.Value - 1;
        return index >= 0 && index < Members.Count ? Members[index] : null;
    }

    /// <summary>
    /// Opens the member editor with a snapshot of the current members. Primary status is then kept
    /// to exactly one member: a new primary clears the others, and the first member ever added
    /// becomes primary.
    /// </summary>
    private async Task ExecuteAddMemberAsync()
    {
        var existing = Members.ToList();
        var memberVm = HouseholdMemberEditorViewModel.ForAdd(_app, HouseholdId, existing);
        var member = await _app.OpenMemberEditorAsync(memberVm).ConfigureAwait(true);
        if (member is null)
        {
            return;
        }

        if (member.IsPrimary)
        {
            foreach (var m in Members)
            {
                m.IsPrimary = false;
            }
        }

        if (Members.Count == 0)
        {
            member.IsPrimary = true;
        }

        Members.Add(member);
        NotifyMembersListStateChanged();
        RefreshMembersGrid();

        // For a new household with its first member the name is set directly; otherwise it is
        // found again from whichever member is primary.
        if (IsNewHousehold && Members.Count == 1)
        {
            PrimaryMemberName = member.FullName;
        }
        else
        {
            RefreshPrimaryMemberName();
        }

        IsDirty = true;
    }

    /// <summary>
    /// The editor returns a separate object, which replaces the selected member at the same
    /// position in the list.
    /// </summary>
    private async Task ExecuteEditMemberAsync()
    {
        if (SelectedMember is null)
        {
            return;
        }

        // The editor receives every other member, excluding the one being edited.
        var existing = Members.Where(m => !ReferenceEquals(m, SelectedMember)).ToList();
        var memberVm = HouseholdMemberEditorViewModel.ForEdit(_app, SelectedMember, existing);
        var updated = await _app.OpenMemberEditorAsync(memberVm).ConfigureAwait(true);
        if (updated is null)
        {
            return;
        }

        // Other primaries are cleared only when this member becomes primary; a member who was
        // already primary keeps the current flags.
        if (updated.IsPrimary && !SelectedMember.IsPrimary)
        {
            foreach (var m in Members)
            {
                m.IsPrimary = false;
            }
        }

        // The id, household id and member code are carried over from the original, so the
        // replacement still maps to the same stored member.
        updated.Id = SelectedMember.Id;
        updated.HouseholdId = SelectedMember.HouseholdId;
        updated.MemberCode = SelectedMember.MemberCode;

        var index = Members.IndexOf(SelectedMember);
        if (index >= 0)
        {
            Members[index] = updated;
            SelectMember(updated);
        }

        RefreshMembersGrid();
        RefreshPrimaryMemberName();
        IsDirty = true;
    }

    /// <summary>
    /// Loads editor state for the selected event and opens the shared service event editor. History
    /// is reloaded only when that editor reports a save.
    /// </summary>
    private async Task ExecuteEditEventAsync()
    {
        if (SelectedServiceEvent is null)
        {
            return;
        }

        var editorState = await _editorService
            .LoadForEditAsync(SelectedServiceEvent.Id)
            .ConfigureAwait(true);
        var saved = await _app.OpenServiceEventEditorCommand.Execute(editorState);
        if (saved)
        {
            await ReloadServiceHistoryAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Starts a new event for this household dated today, and reloads history only when one was
    /// created.
    /// </summary>
    private async Task ExecuteCreateEventAsync()
    {
        var editorState = await _editorService
            .LoadForCreateAsync(HouseholdId, DateOnly.FromDateTime(DateTime.Today))
            .ConfigureAwait(true);
        var created = await _app.OpenServiceEventEditorCommand.Execute(editorState);
        if (created)
        {
            await ReloadServiceHistoryAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Fetches the whole history again without filters, then rebuilds the type options and
    /// re-applies the current filters so the selection and empty states stay consistent.
    /// </summary>
    private async Task ReloadServiceHistoryAsync()
    {
        var history = await _profileService
            .GetServiceHistoryAsync(HouseholdId, null, null)
            .ConfigureAwait(true);

        AllServiceHistory.Clear();
        foreach (var evt in history)
        {
            AllServiceHistory.Add(evt);
        }

        RefreshTypeFilterOptions();
        this.RaisePropertyChanged(nameof(HasAnyServiceHistory));
        this.RaisePropertyChanged(nameof(IsProfileServiceHistoryFiltered));
        ApplyServiceHistoryFilters();
    }

    /// <summary>
    /// The command is enabled only with more than one member, so a remaining member always exists
    /// to inherit primary status.
    /// </summary>
    private void ExecuteRemoveMember()
    {
        if (SelectedMember is null)
        {
            return;
        }

        var removed = SelectedMember;
        var wasPrimary = removed.IsPrimary;
        Members.Remove(removed);

        // When the removed member was primary, the member now first in the list becomes primary.
        if (wasPrimary && Members.Count > 0)
        {
            Members[0].IsPrimary = true;
        }

        ClearMemberSelection();
        NotifyMembersListStateChanged();
        RefreshMembersGrid();
        RefreshPrimaryMemberName();
        IsDirty = true;
    }

    /// <summary>
    /// Clears the flag on every member, then marks the selected one, so exactly one primary
    /// remains.
    /// </summary>
    private void ExecuteSetPrimary()
    {
        if (SelectedMember is null)
        {
            return;
        }

        foreach (var m in Members)
        {
            m.IsPrimary = false;
        }

        SelectedMember.IsPrimary = true;
        RefreshMembersGrid();
        RefreshPrimaryMemberName();
        IsDirty = true;
    }

    private void NotifyMembersListStateChanged()
    {
        this.RaisePropertyChanged(nameof(HasMembers));
    }

    private void NotifyServiceHistoryListStateChanged()
    {
        this.RaisePropertyChanged(nameof(HasFilteredServiceHistory));
        this.RaisePropertyChanged(nameof(HasAnyServiceHistory));
        this.RaisePropertyChanged(nameof(IsProfileServiceHistoryFiltered));
    }

    /// <summary>
    /// Replaces each member with a fresh copy. Each assignment raises a replace notification, so
    /// bound rows redraw fields that were changed in place, such as IsPrimary.
    /// </summary>
    private void RefreshMembersGrid()
    {
        var preservedKey = _selectedMemberKey;

        for (var i = 0; i < Members.Count; i++)
        {
            Members[i] = CloneMember(Members[i]);
        }

        if (preservedKey is null)
        {
            this.RaisePropertyChanged(nameof(SelectedMember));

            return;
        }

        // The previous key is resolved against the new copies; a key that no longer resolves
        // clears the selection.
        var selected = ResolveSelectedMember(preservedKey);
        if (selected is null)
        {
            SelectMemberKey(null);

            return;
        }

        SelectMemberKey(GetMemberSelectionKey(selected));
    }

    /// <summary>
    /// An empty name means no member is primary.
    /// </summary>
    private void RefreshPrimaryMemberName()
    {
        var primary = Members.FirstOrDefault(m => m.IsPrimary);
        PrimaryMemberName = primary?.FullName ?? string.Empty;
    }

    /// <summary>
    /// Values are captured before the first ConfigureAwait(false), and every later view model
    /// update is sent to the UI thread through Dispatcher.
    /// </summary>
    private async Task ExecutePrintIdCardsAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(ClearIdCardPrintStatus);

        string? tempPath = null;
        var pdfGenerated = false;
        var householdId = HouseholdId;
        var cardCount = CardCount;
        var householdCode = HouseholdCode;

        try
        {
            var pdfBytes = await _profileService.GenerateIdCardsPdfAsync(householdId, cardCount)
                .ConfigureAwait(false);
            pdfGenerated = true;

            // The print is recorded once the PDF bytes exist, before the file is written or
            // opened; without a household code nothing is recorded.
            if (!string.IsNullOrEmpty(householdCode))
            {
                _idCardPrintService.RecordHouseholdPrint(householdCode, cardCount);
            }

            // A GUID in "N" format gives a unique name of 32 hex digits in the temp folder, so
            // repeated prints never collide.
            tempPath = Path.Combine(Path.GetTempPath(), $"IdCards_{Guid.NewGuid():N}.pdf");
            await File.WriteAllBytesAsync(tempPath, pdfBytes).ConfigureAwait(false);

            // With UseShellExecute the PDF opens in its default handler. A null result from
            // Process.Start is treated as a failure to open.
            var processStarted = Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            }) is not null;

            if (!processStarted)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetIdCardPrintStatus(
                        "Could not open PDF for printing. File saved to:\n" + tempPath,
                        success: false));
                // Clearing tempPath keeps the file from the delayed cleanup, because the message
                // points the user to that path.
                tempPath = null;
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetIdCardPrintStatus(
                        "PDF opened in default viewer. Use File > Print or Ctrl+P to print.",
                        success: true));
            }
        }
        catch (Exception ex)
        {
            // If generation worked before the error, the print was already recorded, so the
            // history is reloaded.
            if (pdfGenerated)
            {
                await Dispatcher.UIThread.InvokeAsync(LoadIdCardPrintHistory);
            }

            // When the file was written but opening failed, its path is shown and the file is
            // kept; otherwise only the error text is shown.
            if (tempPath is not null && File.Exists(tempPath))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetIdCardPrintStatus(
                        "Could not open PDF for printing. File saved to:\n"
                        + tempPath
                        + "\n\nError: "
                        + ex.Message,
                        success: false));
                tempPath = null;
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetIdCardPrintStatus(
                        "Error preparing ID cards: " + ex.Message,
                        success: false));
            }
        }

        // tempPath is still set only after a successful open, so only files already handed to a
        // viewer are scheduled for deletion.
        if (pdfGenerated)
        {
            await Dispatcher.UIThread.InvokeAsync(LoadIdCardPrintHistory);
        }

        if (tempPath is not null)
        {
            ScheduleIdCardTempFileCleanup(tempPath);
        }
    }

    /// <summary>
    /// Fire-and-forget deletion after a 10-second delay, which gives the viewer time to open the
    /// file first.
    /// </summary>
    private static void ScheduleIdCardTempFileCleanup(string tempPath)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Windows may still hold the file while printing.
            }
        });
    }

    private void LoadIdCardPrintHistory()
    {
        // New households, or households without a code, have no print history to show, so the list
        // and summary are cleared.
        if (IsNewHousehold || string.IsNullOrEmpty(HouseholdCode))
        {
            IdCardPrintHistory.Clear();
            IdCardPrintSummaryText = string.Empty;
            HasIdCardPrintHistory = false;
            return;
        }

        try
        {
            var summary = _idCardPrintService.GetHouseholdSummary(HouseholdCode);
            var lines = _idCardPrintService.ListHouseholdHistory(HouseholdCode);

            IdCardPrintHistory.Clear();
            foreach (var line in lines)
            {
                // Each row captures the admin flag when it is built, so the rows have to be
                // rebuilt for a change in admin state to show.
                IdCardPrintHistory.Add(new IdCardPrintHistoryRowViewModel(line, IsAdmin));
            }

            if (summary.PrintCount == 0)
            {
                IdCardPrintSummaryText = string.Empty;
                HasIdCardPrintHistory = false;
            }
            else
            {
                // Builds the summary with correct plurals: 1 print of 3 cards gives "Printed 1
                // time · 3 cards total".
                var timesText = summary.PrintCount == 1
                    ? "1 time"
                    : $"{summary.PrintCount} times";
                var cardsText = summary.TotalCards == 1
                    ? "1 card"
                    : $"{summary.TotalCards} cards";
                IdCardPrintSummaryText = $"Printed {timesText} · {cardsText} total";
                HasIdCardPrintHistory = true;
            }
        }
        catch (Exception ex)
        {
            // On failure the previous rows and summary stay in place and only the status message
            // changes.
            SetIdCardHistoryStatus("Could not load print history: " + ex.Message, success: false);
        }
    }

    /// <summary>
    /// Performs the delete confirmed through RequestDeletePrintLineCommand. The pending id is
    /// always cleared and the history reloaded afterwards, whatever the outcome.
    /// </summary>
    private void ConfirmDeletePrintLine()
    {
        if (PendingDeletePrintLineId is not { } lineId)
        {
            return;
        }

        // This command is not gated on IsAdmin, so the check happens here and ends the
        // confirmation without deleting.
        if (!IsAdmin)
        {
            SetIdCardHistoryStatus("This action requires Admin privileges.", success: false);
            PendingDeletePrintLineId = null;
            return;
        }

        try
        {
            if (_idCardPrintService.DeleteHouseholdLine(lineId))
            {
                SetIdCardHistoryStatus("Print record deleted.", success: true);
            }
            else
            {
                SetIdCardHistoryStatus("Could not delete this print record.", success: false);
            }
        }
        catch (Exception ex)
        {
            SetIdCardHistoryStatus("Could not delete print record: " + ex.Message, success: false);
        }

        PendingDeletePrintLineId = null;
        LoadIdCardPrintHistory();
    }

    private void ShowClearIdCardHistoryConfirm()
    {
        if (!IsAdmin)
        {
            return;
        }

        IsConfirmClearIdCardHistoryVisible = true;
    }

    /// <summary>
    /// The confirm prompt is hidden only after the clear succeeds; on failure it stays open with
    /// the error status.
    /// </summary>
    private void ConfirmClearIdCardHistory()
    {
        if (!IsAdmin || string.IsNullOrEmpty(HouseholdCode))
        {
            return;
        }

        try
        {
            _idCardPrintService.ClearHouseholdHistory(HouseholdCode);
            IsConfirmClearIdCardHistoryVisible = false;
            LoadIdCardPrintHistory();
            SetIdCardHistoryStatus("Print history cleared for this household.", success: true);
        }
        catch (Exception ex)
        {
            SetIdCardHistoryStatus("Could not clear print history: " + ex.Message, success: false);
        }
    }

    private void ExecuteViewPrintHistoryInAdmin()
    {
        _app.NavigateToAdminPrintIdCards();
    }

    private void SetIdCardHistoryStatus(string message, bool success)
    {
        IdCardHistoryStatusMessage = message;
        IdCardHistoryStatusIsSuccess = success;
    }

    private void ClearIdCardPrintStatus()
    {
        IdCardPrintStatusMessage = string.Empty;
        IdCardPrintStatusIsSuccess = false;
    }

    private void SetIdCardPrintStatus(string message, bool success)
    {
        IdCardPrintStatusMessage = message;
        IdCardPrintStatusIsSuccess = success;
    }

    /// <summary>
    /// The order of checks decides which message shows: loaded data, member count, a primary
    /// member, address, ZIP, state, email, then duplicate address. The first failure sets
    /// SaveErrorMessage and stops the save.
    /// </summary>
    private async Task ExecuteSaveAsync()
    {
        SaveErrorMessage = string.Empty;

        if (IsNewHousehold)
        {
            await ExecuteSaveNewHouseholdAsync().ConfigureAwait(false);

            return;
        }

        if (ProfileData is null)
        {
            SaveErrorMessage = "Household data not loaded.";
            return;
        }

        if (Members.Count == 0)
        {
            SaveErrorMessage = "At least one household member is required.";
            return;
        }

        var primary = Members.FirstOrDefault(m => m.IsPrimary);
        if (primary is null)
        {
            SaveErrorMessage = "One member must be set as primary contact.";
            return;
        }

        var addressCheck = HouseholdValidationHelper.ValidateAddress(Address);
        if (!addressCheck.IsValid)
        {
            SaveErrorMessage = addressCheck.ErrorMessage;
            return;
        }

        var zipCheck = HouseholdValidationHelper.ValidateZip(CityZip.ZipText);
        if (!zipCheck.IsValid)
        {
            SaveErrorMessage = zipCheck.ErrorMessage;
            return;
        }

        var stateCheck = HouseholdValidationHelper.ValidateState(CityZip.StateText);
        if (!stateCheck.IsValid)
        {
            SaveErrorMessage = stateCheck.ErrorMessage;
            return;
        }

        // Email blocks the save only when it is non-blank and invalid; an empty email passes.
        var emailCheck = HouseholdValidationHelper.ValidateEmail(Email);
        if (!emailCheck.IsValid && !string.IsNullOrWhiteSpace(Email))
        {
            SaveErrorMessage = emailCheck.ErrorMessage ?? "Email looks invalid.";
            return;
        }

        // A matching household elsewhere opens the duplicate prompt and cancels this save.
        if (TryShowAddressDuplicate())
        {
            return;
        }

        try
        {
            // Edited values are written onto the loaded Household object itself before SaveAsync
            // is called.
            var household = ProfileData.Household;
            household.PrimaryName = primary.FullName;
            household.Address1 = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
            household.Unit = string.IsNullOrWhiteSpace(Unit) ? null : Unit.Trim();
            household.City = string.IsNullOrWhiteSpace(CityZip.CityText) ? null : CityZip.CityText.Trim();
            // A blank state is stored as "WA". Other text fields become null when blank and are
            // trimmed otherwise.
            household.State = string.IsNullOrWhiteSpace(CityZip.StateText) ? "WA" : CityZip.StateText.Trim();
            // The ZIP keeps only its digits when exactly five remain: " 98101 " becomes "98101",
            // while "98101-1234" has nine digits and is stored trimmed as typed.
            var zipDigits = new string(CityZip.ZipText.Where(char.IsDigit).ToArray());
            household.Zip = zipDigits.Length == 5 ? zipDigits : CityZip.ZipText.Trim();
            household.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
            household.Email = HouseholdValidationHelper.NormalizeEmail(Email);
            household.Members = Members.ToList();

            // The whole member list replaces the stored one, and the service history is passed
            // back as it was loaded.
            var data = new HouseholdProfileData(
                household,
                household.Members,
                AllServiceHistory.ToList());

            await _profileService.SaveAsync(data).ConfigureAwait(true);
            IsDirty = false;
            _completion.TrySetResult(true);
        }
        catch (Exception ex)
        {
            SaveErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Runs the same local checks as the edit save, except email, and then lets the creation
    /// service validate the request before anything is created.
    /// </summary>
    private async Task ExecuteSaveNewHouseholdAsync()
    {
        if (Members.Count == 0)
        {
            SaveErrorMessage = "At least one household member is required.";
            return;
        }

        var primary = Members.FirstOrDefault(m => m.IsPrimary);
        if (primary is null)
        {
            SaveErrorMessage = "One member must be set as primary contact.";
            return;
        }

        // Uses the same five-digit ZIP rule as the edit save.
        var zipDigits = new string(CityZip.ZipText.Where(char.IsDigit).ToArray());
        var zipForRequest = zipDigits.Length == 5 ? zipDigits : CityZip.ZipText.Trim();

        var addressCheck = HouseholdValidationHelper.ValidateAddress(Address);
        if (!addressCheck.IsValid)
        {
            SaveErrorMessage = addressCheck.ErrorMessage;
            return;
        }

        var zipCheck = HouseholdValidationHelper.ValidateZip(CityZip.ZipText);
        if (!zipCheck.IsValid)
        {
            SaveErrorMessage = zipCheck.ErrorMessage;
            return;
        }

        var stateCheck = HouseholdValidationHelper.ValidateState(CityZip.StateText);
        if (!stateCheck.IsValid)
        {
            SaveErrorMessage = stateCheck.ErrorMessage;
            return;
        }

        if (TryShowAddressDuplicate())
        {
            return;
        }

        // Address and Email go into the request as typed; the other optional fields are trimmed or
        // set to null.
        var request = new NewHouseholdRequest(
            Address,
            string.IsNullOrWhiteSpace(Unit) ? null : Unit.Trim(),
            string.IsNullOrWhiteSpace(CityZip.CityText) ? null : CityZip.CityText.Trim(),
            CityZip.StateText,
            zipForRequest,
            string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim(),
            Email,
            Members.ToList());

        try
        {
            // Validation errors from the service are shown together, one per line.
            var validation = await _creationService.ValidateAsync(request).ConfigureAwait(true);
            if (!validation.IsValid)
            {
                SaveErrorMessage = string.Join(
                    Environment.NewLine,
                    validation.Errors.Select(e => e.Message));
                return;
            }

            var created = await _creationService.CreateAsync(request).ConfigureAwait(true);
            // Notes drafted before the household existed are stored under the new id before the
            // dialog completes.
            PersistPendingNotes(created.Id);
            IsDirty = false;
            _completion.TrySetResult(true);
            _app.ModalService.HideNewHousehold();
            var primaryLabel = created.PrimaryName ?? primary.FullName;
            // After the new household modal closes, a prompt to create an event opens for the new
            // household, labelled with the stored primary name or the primary member's name.
            _app.ModalService.ShowCreateEventPrompt(_app, primaryLabel, created.Id);
        }
        catch (Exception ex)
        {
            SaveErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// With unsaved changes a confirm prompt opens. Its first callback ends the dialog with false,
    /// and the second does nothing, which keeps the editor open.
    /// </summary>
    private void ExecuteCancel()
    {
        if (IsDirty)
        {
            _app.ModalService.ShowUnsavedChanges(
                () => _completion.TrySetResult(false),
                () => { });
            return;
        }

        _completion.TrySetResult(false);
    }

    /// <summary>
    /// An unknown tab name keeps the current tab. The notes tab and the ID card history are
    /// reloaded every time their tab is shown.
    /// </summary>
    private void ExecuteSwitchTab(string tab)
    {
        ActiveTab = tab is "Profile"
            or "Notes"
            or "ServiceHistory"
            or "IdCards"
            ? tab
            : ActiveTab;

        if (ActiveTab == "Notes")
        {
            NotesTab.Load();
        }
        else if (ActiveTab == "IdCards")
        {
            LoadIdCardPrintHistory();
        }
    }

    /// <summary>
    /// All pending notes are written through one connection, and a note without a creation time
    /// gets the current UTC time.
    /// </summary>
    private void PersistPendingNotes(int householdId)
    {
        var pending = NotesTab.GetPendingNotesForSave();
        if (pending.Count == 0)
        {
            return;
        }

        using var connection = DatabaseManager.GetConnection();
        foreach (var note in pending)
        {
            var entity = new HouseholdNote
            {
                HouseholdId = householdId,
                Content = note.Content,
                ShowOnCheckIn = note.ShowOnCheckIn,
                ExpirationDate = note.ExpirationDate,
                CreatedAt = note.CreatedAt == default ? DateTime.UtcNow : note.CreatedAt
            };
            HouseholdNoteRepository.Create(connection, entity);
        }
    }

    /// <summary>
    /// Fills the street and location fields from a picked suggestion. It prefers the standardized
    /// street and location from address validation, then falls back to the suggestion's own city,
    /// state and ZIP.
    /// </summary>
    private async Task ApplyStreetSuggestionAsync(StreetAddressSuggestion suggestion)
    {
        var streetLine = AddressHelper.ToDisplayTitleCase(suggestion.GetStreetLine());

        try
        {
            var census = await GeocodingService
                .ValidateAddressAsync(suggestion.FormattedAddress)
                .ConfigureAwait(false);

            // On a match a standardized street replaces the suggestion's line, and city, state and
            // ZIP are applied only when a city came back, with state defaulting to "WA" and ZIP to
            // empty.
            if (census?.HasMatch == true)
            {
                var standardized = census.GetStandardizedStreetSegment();
                if (!string.IsNullOrWhiteSpace(standardized))
                {
                    streetLine = AddressHelper.ToDisplayTitleCase(standardized);
                }

                if (!string.IsNullOrWhiteSpace(census.City))
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        CityZip.ApplyCanonicalLocation(
                            AddressHelper.ToDisplayTitleCase(census.City),
                            census.State ?? "WA",
                            census.Zip ?? string.Empty);
                    });
                }
            }
            else if (suggestion.HasCityStateZip())
            {
                // Used only when validation found no match and the suggestion carries its own
                // city, state and ZIP.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    CityZip.ApplyCanonicalLocation(
                        AddressHelper.ToDisplayTitleCase(suggestion.City),
                        suggestion.State,
                        suggestion.Postcode);
                });
            }

            // The flag stops the street field's text change from being copied into Address again
            // while both are set to the same line.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _suppressStreetSync = true;
                Address = streetLine;
                StreetField.SetTextWithoutFetch(streetLine);
                _suppressStreetSync = false;
            });
        }
        catch
        {
            try
            {
                // If validation or a location update throws, the street line is still applied; a
                // failure here is ignored too.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _suppressStreetSync = true;
                    Address = streetLine;
                    StreetField.SetTextWithoutFetch(streetLine);
                    _suppressStreetSync = false;
                });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Opens the link in the default browser through the shell.
    /// </summary>
    private static void OpenAttributionUrl(string url)
    {
        try
        {
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore browser launch failures.
        }
    }

    /// <summary>
    /// Builds normalized address keys the same way the stored values are normalized, with state
    /// defaulting to "WA" and ZIP using the five-digit rule. A match on the household being edited
    /// does not count as a duplicate.
    /// </summary>
    private bool TryShowAddressDuplicate()
    {
        try
        {
            var addressKey = AddressHelper.NormalizeFieldForStorage(Address) ?? string.Empty;
            var aptKey = string.IsNullOrWhiteSpace(Unit)
                ? string.Empty
                : AddressHelper.NormalizeFieldForStorage(Unit.Trim()) ?? string.Empty;
            var cityKey = string.IsNullOrWhiteSpace(CityZip.CityText)
                ? string.Empty
                : AddressHelper.NormalizeFieldForStorage(CityZip.CityText.Trim()) ?? string.Empty;
            var stateKey = string.IsNullOrWhiteSpace(CityZip.StateText)
                ? "WA"
                : AddressHelper.NormalizeStateForStorage(CityZip.StateText) ?? "WA";
            var zipDigits = new string(CityZip.ZipText.Where(char.IsDigit).ToArray());
            var zipForLookup = zipDigits.Length == 5 ? zipDigits : CityZip.ZipText.Trim();

            using var connection = DatabaseManager.GetConnection();
            var match = HouseholdRepository.FindByAddress(
                connection,
                addressKey,
                aptKey,
                cityKey,
                stateKey,
                zipForLookup);

            if (match is null)
            {
                return false;
            }

            // New households exclude id 0, so any stored match counts as a duplicate.
            var excludeId = IsNewHousehold ? 0 : HouseholdId;
            if (match.Id == excludeId)
            {
                return false;
            }

            var code = FormatHouseholdCode(match);
            _app.ModalService.ShowAddressDuplicate(_app, match.Id, code);
            return true;
        }
        catch
        {
            // If the duplicate check itself fails, do not block the save.
            return false;
        }
    }

    /// <summary>
    /// Falls back to "H" plus the id padded to five digits, so id 42 shows as "H00042".
    /// </summary>
    private static string FormatHouseholdCode(Household household)
    {
        return string.IsNullOrWhiteSpace(household.HouseholdCode)
            ? $"H{household.Id:D5}"
            : household.HouseholdCode;
    }

    /// <summary>
    /// Copies the Races list into a new list, so a copy and its source never share it.
    /// </summary>
    private static HouseholdMember CloneMember(HouseholdMember source)
    {
        return new HouseholdMember
        {
            Id = source.Id,
            HouseholdId = source.HouseholdId,
            MemberCode = source.MemberCode,
            FirstName = source.FirstName,
            LastName = source.LastName,
            Birthday = source.Birthday,
            IsPrimary = source.IsPrimary,
            Races = source.Races.ToList(),
            VeteranStatus = source.VeteranStatus,
            DisabledStatus = source.DisabledStatus
        };
    }
}
