/*
 * Drives a form for creating or editing a household's service event, holding the values the view
 * binds to and turning them back into a ServiceEventEditorState for saving. A caller loads a state
 * with LoadForCreateAsync or LoadForEditAsync and passes it to ApplyEditorState, which fills the
 * household details, eligibility, member dropdown and field selections. While the view model is
 * activated, subscriptions on status, visit type and date can snap the date and time when the
 * status becomes Completed, re-derive event type and status from a new date, and re-check
 * eligibility, each switched by ServiceEventFormOptions. TrySaveAsync builds a state from the
 * form, routes it through an override modal when needed and otherwise saves directly, putting any
 * failure into SaveErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PantryDeskApp.Services;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class ServiceEventFormOrchestrator : ViewModelBase
{
    /// <summary>
    /// Display strings for the dropdowns; "Completed" is compared as a literal elsewhere in the
    /// class, and VisitTypeOptions[0] is the fallback visit type when a loaded state has none.
    /// </summary>
    private static readonly string[] EventTypeOptions = { "Pantry Day", "Appointment", "Self Serve" };
    private static readonly string[] VisitTypeOptions = { "Shop with TEFAP", "Shop", "TEFAP Only", "Deck Only" };
    private static readonly string[] StatusOptions = { "Scheduled", "Completed", "Cancelled", "No Show" };

    private readonly OverlayModalService _modalService;
    private readonly ServiceEventFormOptions _options;
    /// <summary>
    /// Every load, eligibility check, override rule and save goes through this per-instance
    /// service.
    /// </summary>
    private readonly ServiceEventEditorService _editorService = new();

    private ServiceEventEditorState? _editorState;
    /// <summary>
    /// Set while the override modal is open and cleared when the modal is cancelled or
    /// ClearPendingSaveState is called.
    /// </summary>
    private ServiceEventEditorState? _pendingSaveState;
    /// <summary>
    /// Keeps each member id next to its display text so ResolveSelectedMemberId can map the
    /// selected dropdown string back to an id.
    /// </summary>
    private IReadOnlyList<MemberOption> _memberOptions = Array.Empty<MemberOption>();

    private string _householdCode;
    private int _householdSize;
    private EligibilityResult _eligibility;
    private string _lastServiceSummary;
    private string? _selectedMemberName;
    private string _selectedEventType;
    private string _selectedVisitType;
    private string _selectedStatus;
    /// <summary>
    /// Last status seen by the status subscription; while it is null, a status of Completed counts
    /// as no transition and the date snap is skipped.
    /// </summary>
    private string? _previousStatus;
    private DateTimeOffset _eventDate = DateTimeOffset.Now;
    private TimeOnly _eventTime = TimeOnly.FromDateTime(DateTime.Now);
    private string _notes = string.Empty;
    private bool _isVisitTypeVisible = true;
    /// <summary>
    /// True only while RecomputeDerivedFieldsFromDate runs, so a derived status of Completed does
    /// not snap the date the user just picked back to today.
    /// </summary>
    private bool _isRecomputingFromDateChange;
    private string _saveErrorMessage = string.Empty;

    public ServiceEventFormOrchestrator(OverlayModalService modalService, ServiceEventFormOptions options)
    {
        _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));
        _options = options ?? throw new ArgumentNullException(nameof(options));

        AvailableMembers = new ObservableCollection<string>();
        AvailableEventTypes = new ObservableCollection<string>(EventTypeOptions);
        AvailableVisitTypes = new ObservableCollection<string>(VisitTypeOptions);
        AvailableStatuses = new ObservableCollection<string>(StatusOptions);

        // The subscriptions exist only while the view model is activated and are disposed when it
        // deactivates.
        this.WhenActivated(disposables =>
        {
            this.WhenAnyValue(x => x.SelectedStatus)
                .Subscribe(status =>
                {
                    // Example: with the snap option on, moving from Scheduled to Completed sets
                    // the date to today at local midnight and the time to now; moving from null,
                    // or from Completed to Completed, leaves both unchanged.
                    if (_options.EnableStatusToCompletedDateTimeSnap
                        && !_isRecomputingFromDateChange
                        && status == "Completed"
                        && _previousStatus != null
                        && _previousStatus != "Completed")
                    {
                        EventDate = new DateTimeOffset(
                            DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Local));
                        EventTime = TimeOnly.FromDateTime(DateTime.Now);
                    }

                    _previousStatus = status;
                    // In the default visibility mode the visit type field depends on the status,
                    // so visibility is refreshed on every status change.
                    UpdateVisitTypeVisibility();
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.SelectedVisitType)
                .Subscribe(_ => NotifyEligibilityDisplayChanged())
                .DisposeWith(disposables);

            if (_options.RecomputeEventTypeOnDateChange || _options.RecomputeStatusOnDateChange)
            {
                // Skip(1) drops the value WhenAnyValue emits at subscription time, so only later
                // date changes re-derive event type and status.
                this.WhenAnyValue(x => x.EventDate)
                    .Skip(1)
                    .Subscribe(_ => RecomputeDerivedFieldsFromDate())
                    .DisposeWith(disposables);
            }

            if (_options.EnableEligibilityRefreshOnDateChange)
            {
                // Throttle waits for 200 ms without a new date before querying, so fast date
                // picking issues one eligibility check. The throttle fires on a timer thread, so the
                // refresh is moved to the main thread before it runs and sets its properties there.
                this.WhenAnyValue(x => x.EventDate)
                    .Skip(1)
                    .Throttle(TimeSpan.FromMilliseconds(200))
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                    .SelectMany(_ => Observable.FromAsync(RefreshEligibilityForCurrentDateAsync))
                    .Subscribe()
                    .DisposeWith(disposables);
            }
        });
    }

    public ServiceEventEditorState? EditorState
    {
        get => _editorState;
        private set => this.RaiseAndSetIfChanged(ref _editorState, value);
    }

    public ObservableCollection<string> AvailableMembers { get; }

    public ObservableCollection<string> AvailableEventTypes { get; }

    public ObservableCollection<string> AvailableVisitTypes { get; }

    public ObservableCollection<string> AvailableStatuses { get; }

    public string? SelectedMemberName
    {
        get => _selectedMemberName;
        set => this.RaiseAndSetIfChanged(ref _selectedMemberName, value);
    }

    public string SelectedEventType
    {
        get => _selectedEventType;
        set => this.RaiseAndSetIfChanged(ref _selectedEventType, value);
    }

    public string SelectedVisitType
    {
        get => _selectedVisitType;
        set => this.RaiseAndSetIfChanged(ref _selectedVisitType, value);
    }

    public string SelectedStatus
    {
        get => _selectedStatus;
        set => this.RaiseAndSetIfChanged(ref _selectedStatus, value);
    }

    public DateTimeOffset EventDate
    {
        get => _eventDate;
        set
        {
            this.RaiseAndSetIfChanged(ref _eventDate, value);
            this.RaisePropertyChanged(nameof(EventDateLocal));
        }
    }

    /// <summary>
    /// Bridges a date picker that works with nullable DateTime; null is ignored so clearing the
    /// picker keeps the previous date, and the time of day is dropped to local midnight.
    /// </summary>
    public DateTime? EventDateLocal
    {
        get => _eventDate.DateTime;
        set
        {
            if (value.HasValue)
            {
                EventDate = new DateTimeOffset(DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local));
            }
        }
    }

    public TimeOnly EventTime
    {
        get => _eventTime;
        set
        {
            this.RaiseAndSetIfChanged(ref _eventTime, value);
            this.RaisePropertyChanged(nameof(EventTimeLocal));
        }
    }

    /// <summary>
    /// Bridges a time picker that works with nullable TimeSpan; null is ignored and the previous
    /// time stays.
    /// </summary>
    public TimeSpan? EventTimeLocal
    {
        get => _eventTime.ToTimeSpan();
        set
        {
            if (value.HasValue)
            {
                EventTime = TimeOnly.FromTimeSpan(value.Value);
            }
        }
    }

    public string Notes
    {
        get => _notes;
        set => this.RaiseAndSetIfChanged(ref _notes, value);
    }

    public string HouseholdCode
    {
        get => _householdCode;
        private set => this.RaiseAndSetIfChanged(ref _householdCode, value);
    }

    public int HouseholdSize
    {
        get => _householdSize;
        private set => this.RaiseAndSetIfChanged(ref _householdSize, value);
    }

    public EligibilityResult Eligibility
    {
        get => _eligibility;
        private set => this.RaiseAndSetIfChanged(ref _eligibility, value);
    }

    /// <summary>
    /// Computed from eligibility, status and visit type with no backing field, so each change to
    /// those has to raise PropertyChanged for this and EligibilityLabel by hand; a null Eligibility
    /// counts as not eligible.
    /// </summary>
    public bool IsEligible => EligibilityService.IsEligibleForVisitDisplay(
        Eligibility?.IsEligible ?? false,
        ServiceEventDisplayHelper.GetStatusFromDisplay(SelectedStatus ?? string.Empty),
        SelectedVisitType);

    public string EligibilityLabel => IsEligible ? "Eligible" : "Ineligible";

    public string LastServiceSummary
    {
        get => _lastServiceSummary;
        private set => this.RaiseAndSetIfChanged(ref _lastServiceSummary, value);
    }

    public bool IsVisitTypeVisible
    {
        get => _isVisitTypeVisible;
        private set => this.RaiseAndSetIfChanged(ref _isVisitTypeVisible, value);
    }

    public string SaveErrorMessage
    {
        get => _saveErrorMessage;
        private set => this.RaiseAndSetIfChanged(ref _saveErrorMessage, value);
    }

    /// <summary>
    /// Both loaders only return a state; nothing on the form changes until the result is passed to
    /// ApplyEditorState.
    /// </summary>
    internal Task<ServiceEventEditorState> LoadForCreateAsync(int householdId, DateOnly date) =>
        _editorService.LoadForCreateAsync(householdId, date);

    internal Task<ServiceEventEditorState> LoadForEditAsync(int serviceEventId) =>
        _editorService.LoadForEditAsync(serviceEventId);

    public void ApplyEditorState(ServiceEventEditorState state, int? preselectedMemberId)
    {
        EditorState = state;
        HouseholdCode = state.Household.HouseholdCode;
        HouseholdSize = state.Members.Count;
        Eligibility = state.Eligibility;
        LastServiceSummary = ServiceEventDisplayHelper.FormatLastService(state.Eligibility.LastCompletedEvent);
        this.RaisePropertyChanged(nameof(IsEligible));
        this.RaisePropertyChanged(nameof(EligibilityLabel));

        PopulateMemberOptions(state.Members, state.Household.PrimaryName, preselectedMemberId);

        // Set before SelectedStatus so the status subscription sees no change of status and does
        // not snap the loaded date to today.
        _previousStatus = ServiceEventDisplayHelper.FormatStatusForDisplay(state.EventStatus);
        SelectedEventType = ServiceEventDisplayHelper.FormatEventTypeForDisplay(state.EventType);
        SelectedVisitType = state.VisitType ?? VisitTypeOptions[0];
        SelectedStatus = ServiceEventDisplayHelper.FormatStatusForDisplay(state.EventStatus);
        // The event date is rebuilt at midnight; the time of day lives separately in EventTime.
        EventDate = new DateTimeOffset(state.EventDate.ToDateTime(TimeOnly.MinValue));
        EventTime = state.EventTime;
        Notes = state.Notes ?? string.Empty;
        UpdateVisitTypeVisibility();
    }

    public void ClearPendingSaveState() => _pendingSaveState = null;

    public void ClearSaveErrorMessage() => SaveErrorMessage = string.Empty;

    public void SetSaveErrorMessage(string message) => SaveErrorMessage = message;

    /// <summary>
    /// When explicitStatus is given it replaces the dropdown status. With no loaded state nothing
    /// happens. If an override is needed the method returns as soon as the modal is shown, and the
    /// save and onSuccess run later from the modal's callback.
    /// </summary>
    public async Task TrySaveAsync(Action onSuccess, string? explicitStatus = null)
    {
        SaveErrorMessage = string.Empty;
        if (EditorState == null)
        {
            return;
        }

        var state = BuildStateFromForm(explicitStatus);
        if (state == null)
        {
            return;
        }

        if (RequiresOverrideForSave(state))
        {
            _pendingSaveState = state;
            _modalService.ShowOverrideRequired(
                reason => _ = CompleteSaveAsync(state, reason, onSuccess),
                () => _pendingSaveState = null,
                EditorState?.ExistingOverrideReason);
            return;
        }

        await CompleteSaveAsync(state, null, onSuccess).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the editor service demands an override, or, only under the
    /// IncludeScheduledIneligible policy, when a scheduled appointment falls in an ineligible
    /// month. Example: with that policy, status "Scheduled", type "Appointment" and
    /// IsIneligibleMonth true, the result is true.
    /// </summary>
    private bool RequiresOverrideForSave(ServiceEventEditorState state)
    {
        if (_editorService.RequiresOverridePrompt(state))
        {
            return true;
        }

        if (_options.OverridePolicy != OverridePolicy.IncludeScheduledIneligible)
        {
            return false;
        }

        // These compare the internal values produced by the display helpers in BuildStateFromForm,
        // not the dropdown display strings.
        return state.EventStatus == "Scheduled"
            && state.EventType == "Appointment"
            && _editorService.IsIneligibleMonth(state);
    }

    private async Task CompleteSaveAsync(
        ServiceEventEditorState state,
        string? overrideReason,
        Action onSuccess)
    {
        try
        {
            // Notes are read again from the form at save time, trimmed, with blank text becoming
            // null, and replace the notes in the built state.
            var notes = NotesMergeHelper.MergeWithOverride(
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                null);

            state = state with { Notes = notes };
            // ConfigureAwait(true) resumes on the captured context, so onSuccess and the error
            // message assignment run there.
            await _editorService.SaveAsync(state, overrideReason).ConfigureAwait(true);
            onSuccess();
        }
        catch (Exception ex)
        {
            SaveErrorMessage = ex.Message;
        }
    }

    private void PopulateMemberOptions(
        IReadOnlyList<HouseholdMember> members,
        string primaryName,
        int? selectedMemberId)
    {
        var options = members
            .Select(m => new MemberOption(
                m.Id,
                MemberDisplayHelper.GetDropdownDisplay(m, primaryName ?? string.Empty)))
            .ToList();

        _memberOptions = options;
        AvailableMembers.Clear();
        foreach (var option in options)
        {
            AvailableMembers.Add(option.Display);
        }

        // Selection order is the preselected member id, then the household's primary member, then
        // the first option; with no members the selection becomes null.
        var selected = options.FirstOrDefault(o => selectedMemberId.HasValue && o.Id == selectedMemberId.Value)
            ?? options.FirstOrDefault(o => members.FirstOrDefault(m => m.IsPrimary)?.Id == o.Id)
            ?? options.FirstOrDefault();

        SelectedMemberName = selected?.Display;
    }

    private void UpdateVisitTypeVisibility()
    {
        // Hidden and Always fix the visibility; any other mode shows the visit type only when the
        // status is Completed.
        IsVisitTypeVisible = _options.VisitTypeVisibilityMode switch
        {
            VisitTypeVisibilityMode.Hidden => false,
            VisitTypeVisibilityMode.Always => true,
            _ => SelectedStatus == "Completed"
        };

        NotifyEligibilityDisplayChanged();
    }

    private void NotifyEligibilityDisplayChanged()
    {
        if (!_options.ShowEligibilityBanner)
        {
            return;
        }

        this.RaisePropertyChanged(nameof(IsEligible));
        this.RaisePropertyChanged(nameof(EligibilityLabel));
    }

    private void RecomputeDerivedFieldsFromDate()
    {
        // The calendar date is taken from the offset's own clock time, so no time-zone conversion
        // shifts the day.
        var date = DateOnly.FromDateTime(EventDate.DateTime);
        _isRecomputingFromDateChange = true;
        try
        {
            if (_options.RecomputeEventTypeOnDateChange)
            {
                var defaultType = _editorService.GetDefaultEventTypeForDate(date);
                SelectedEventType = ServiceEventDisplayHelper.FormatEventTypeForDisplay(defaultType);
            }

            if (_options.RecomputeStatusOnDateChange)
            {
                var defaultStatus = ServiceEventEditorService.GetDefaultStatusForDate(date);
                SelectedStatus = ServiceEventDisplayHelper.FormatStatusForDisplay(defaultStatus);
            }
        }
        finally
        {
            _isRecomputingFromDateChange = false;
        }
    }

    /// <summary>
    /// Does nothing until a state is loaded. On success the new eligibility is copied into
    /// EditorState as well, so later BuildStateFromForm and override checks use it; if the check
    /// throws, the previous eligibility values stay.
    /// </summary>
    private async Task RefreshEligibilityForCurrentDateAsync()
    {
        if (EditorState == null)
        {
            return;
        }

        try
        {
            var eligibility = await _editorService.CheckEligibilityAsync(
                    EditorState.Household.Id,
                    DateOnly.FromDateTime(EventDate.DateTime),
                    ServiceEventEditorService.GetExcludeEventIdForEligibility(EditorState))
                .ConfigureAwait(false);

            Eligibility = eligibility;
            LastServiceSummary = ServiceEventDisplayHelper.FormatLastService(eligibility.LastCompletedEvent);
            EditorState = EditorState with { Eligibility = eligibility };
            this.RaisePropertyChanged(nameof(IsEligible));
            this.RaisePropertyChanged(nameof(EligibilityLabel));
        }
        catch
        {
        }
    }

    private ServiceEventEditorState? BuildStateFromForm(string? explicitStatus)
    {
        if (EditorState == null)
        {
            return null;
        }

        var memberId = ResolveSelectedMemberId();
        var eventType = ServiceEventDisplayHelper.GetEventTypeFromDisplay(SelectedEventType ?? string.Empty);
        // An explicit status wins; otherwise the dropdown value is mapped, and a null dropdown
        // value is treated as Completed.
        var status = explicitStatus
            ?? ServiceEventDisplayHelper.GetStatusFromDisplay(SelectedStatus ?? "Completed");

        // Example: Completed keeps the form's visit type; an explicit "Cancelled" or "NoShow"
        // keeps the visit type already stored in the state; any other status, such as Scheduled,
        // clears it to null.
        string? visitType = status == "Completed"
            ? SelectedVisitType
            : explicitStatus is "Cancelled" or "NoShow"
                ? EditorState.VisitType
                : null;

        var eventDate = DateOnly.FromDateTime(EventDate.DateTime);

        // Fields not listed here, such as the household and eligibility, are carried over
        // unchanged from the loaded state.
        return EditorState with
        {
            EventDate = eventDate,
            EventTime = EventTime,
            EventType = eventType,
            EventStatus = status,
            VisitType = visitType,
            ScheduledForMemberId = memberId,
            Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()
        };
    }

    /// <summary>
    /// Maps the display text back to a member id; if two members share the same display text the
    /// first match wins, and text with no match gives null.
    /// </summary>
    private int? ResolveSelectedMemberId()
    {
        if (string.IsNullOrEmpty(SelectedMemberName))
        {
            return null;
        }

        return _memberOptions.FirstOrDefault(o => o.Display == SelectedMemberName)?.Id;
    }

    private sealed record MemberOption(int Id, string Display);
}
