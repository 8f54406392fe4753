/*
 * Drives the modal that books an appointment for the household in the given client profile.
 * InitializeAsync runs the schema upgrade, sets the default date and time, then loads a household
 * snapshot: its code, size, eligibility, last service and member names. Until that load succeeds,
 * IsHouseholdResolved stays false and both SaveCommand and AddHouseholdNoteCommand do nothing.
 * SaveAsync builds an offset-aware start time from the two pickers and inserts the appointment. It
 * then asks the calendar coordinator to refresh and closes through the supplied callback. Load
 * failures and save failures each go to their own message property.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using PantryDeskCore.Data.Appointments;
using PantryDeskCore.Data.Households;
using PantryDeskCore.Data.Settings;
using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class AddAppointmentModalViewModel : ViewModelBase
{
    private readonly IAppointmentRepository _appointmentRepository;
    private readonly IHouseholdRepository _householdRepository;
    private readonly ClientProfile _clientProfile;
    private readonly Func<Task> _requestClose;
    private readonly ICalendarRefreshCoordinator _calendarRefreshCoordinator;
    private readonly Func<Task>? _goToHouseholdAsync;
    private readonly DateTimeOffset? _defaultEventTimeLocal;

    private bool _isLoadingHousehold;
    private string? _householdLoadErrorMessage;
    private bool _isHouseholdResolved;
    private int _householdSize;
    private string? _householdCode;
    private Appointment? _lastAppointment;

    private ObservableCollection<string> _availableMembers = [];
    private string? _selectedMemberName;
    private DateTime? _eventDateLocal;
    private TimeSpan? _eventTimeLocal;
    private string _notes = string.Empty;

    public AddAppointmentModalViewModel(
        IAppointmentRepository appointmentRepository,
        IHouseholdRepository householdRepository,
        ClientProfile? clientProfile,
        Func<Task> requestClose,
        ICalendarRefreshCoordinator calendarRefreshCoordinator,
        Func<Task>? goToHouseholdAsync,
        DateTimeOffset? defaultEventTimeLocal)
    {
        _appointmentRepository = appointmentRepository;
        _householdRepository = householdRepository;
        // Only the profile, the close callback and the calendar coordinator are checked for null
        // here; the two repositories are stored as given.
        _clientProfile = clientProfile ?? throw new ArgumentNullException(nameof(clientProfile));
        _requestClose = requestClose ?? throw new ArgumentNullException(nameof(requestClose));
        _calendarRefreshCoordinator = calendarRefreshCoordinator ?? throw new ArgumentNullException(nameof(calendarRefreshCoordinator));
        _goToHouseholdAsync = goToHouseholdAsync;
        _defaultEventTimeLocal = defaultEventTimeLocal;

        // Seeds the pickers so they hold values before InitializeAsync runs; InitializeAsync sets
        // them again and applies the caller's default time.
        var now = DateTime.Now;
        _eventDateLocal = now.Date;
        _eventTimeLocal = now.TimeOfDay;

        AddHouseholdNoteCommand = ReactiveCommand.CreateFromTask(OpenAddHouseholdNoteAsync);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        CancelCommand = ReactiveCommand.CreateFromTask(CancelAsync);
    }

    public bool IsLoadingHousehold
    {
        get => _isLoadingHousehold;
        private set => this.RaiseAndSetIfChanged(ref _isLoadingHousehold, value);
    }

    public string? HouseholdLoadErrorMessage
    {
        get => _householdLoadErrorMessage;
        private set => this.RaiseAndSetIfChanged(ref _householdLoadErrorMessage, value);
    }

    public bool IsHouseholdResolved
    {
        get => _isHouseholdResolved;
        private set => this.RaiseAndSetIfChanged(ref _isHouseholdResolved, value);
    }

    public int HouseholdSize
    {
        get => _householdSize;
        private set => this.RaiseAndSetIfChanged(ref _householdSize, value);
    }

    public string? HouseholdCode
    {
        get => _householdCode;
        private set => this.RaiseAndSetIfChanged(ref _householdCode, value);
    }

    public bool IsEligible { get; private set; }

    public string EligibilityLabel { get; private set; } = string.Empty;

    public string LastServiceSummary { get; private set; } = "—";

    public ObservableCollection<string> AvailableMembers
    {
        get => _availableMembers;
        private set => this.RaiseAndSetIfChanged(ref _availableMembers, value);
    }

    public string? SelectedMemberName
    {
        get => _selectedMemberName;
        set => this.RaiseAndSetIfChanged(ref _selectedMemberName, value);
    }

    public DateTime? EventDateLocal
    {
        get => _eventDateLocal;
        set => this.RaiseAndSetIfChanged(ref _eventDateLocal, value);
    }

    public TimeSpan? EventTimeLocal
    {
        get => _eventTimeLocal;
        set => this.RaiseAndSetIfChanged(ref _eventTimeLocal, value);
    }

    public string Notes
    {
        get => _notes;
        set => this.RaiseAndSetIfChanged(ref _notes, value);
    }

    public string? SaveErrorMessage { get; private set; }

    public ReactiveCommand<Unit, Unit> AddHouseholdNoteCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public void SetSaveError(string? message)
    {
        SaveErrorMessage = message;
        this.RaisePropertyChanged(nameof(SaveErrorMessage));
    }

    public async Task InitializeAsync()
    {
        // The loading flag is cleared in finally, so it resets even when the schema upgrade or the
        // household load throws; any exception's text becomes HouseholdLoadErrorMessage.
        IsLoadingHousehold = true;
        HouseholdLoadErrorMessage = null;
        SaveErrorMessage = null;

        try
        {
            // The schema upgrade is awaited before any repository read, so the snapshot queries
            // run only after it completes.
            await SchemaUpgradeRunner.ApplyAsync();

            var now = DateTime.Now;
            EventDateLocal = now.Date;
            // Only the time of day is taken from the default, after conversion to local time; the
            // date stays today. A default of 14:00 local books 14:00 today.
            EventTimeLocal = _defaultEventTimeLocal is { } dt
                ? dt.LocalDateTime.TimeOfDay
                : now.TimeOfDay;

            await LoadHouseholdSnapshotAsync();
        }
        catch (Exception ex)
        {
            HouseholdLoadErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingHousehold = false;
        }
    }

    private async Task OpenAddHouseholdNoteAsync()
    {
        // Navigation needs a loaded household and a navigation callback; without either the
        // command finishes quietly.
        if (!IsHouseholdResolved || HouseholdCode is null || _goToHouseholdAsync is null)
        {
            return;
        }

        await _goToHouseholdAsync();
    }

    private async Task SaveAsync()
    {
        // Before a household has loaded, saving is a silent no-op and leaves no error message.
        if (!IsHouseholdResolved || HouseholdCode is null)
        {
            return;
        }

        SetSaveError(null);

        // Both pickers must hold values; a cleared picker shows an error instead of saving.
        if (EventDateLocal is null || EventTimeLocal is null)
        {
            SetSaveError("Select a date and time.");
            return;
        }

        // The date part is midnight of the picked day, so adding the time gives that wall-clock
        // moment, for example 09:30 on the picked day.
        var combinedLocal = EventDateLocal.Value.Date + EventTimeLocal.Value;
        // The offset is looked up for the combined moment itself, not for now, so a day on the far
        // side of a daylight-saving change gets that day's offset.
        var startedAtLocal = new DateTimeOffset(
            DateTime.SpecifyKind(combinedLocal, DateTimeKind.Unspecified),
            TimeZoneInfo.Local.GetUtcOffset(combinedLocal));

        // No selection stores an empty name. The preselected value can be the "(No name)"
        // placeholder, and that text is stored as it is.
        var memberName = SelectedMemberName ?? string.Empty;
        // Blank or whitespace-only notes are stored as null; other notes lose their leading and
        // trailing spaces.
        var trimmedNotes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();

        try
        {
            // Insert, refresh and close run in this order. Any exception shows its message and
            // keeps the modal open; if the refresh or close throws, the appointment has already
            // been inserted.
            await _appointmentRepository.InsertAsync(new Appointment
            {
                HouseholdCode = HouseholdCode,
                MemberName = memberName,
                StartedAtLocal = startedAtLocal,
                Notes = trimmedNotes
            });

            await _calendarRefreshCoordinator.RequestRefreshAsync();

            await _requestClose();
        }
        catch (Exception ex)
        {
            SetSaveError(ex.Message);
        }
    }

    private async Task CancelAsync()
    {
        await _requestClose();
    }

    private async Task LoadHouseholdSnapshotAsync()
    {
        // The lookup uses the profile's code. A missing household leaves IsHouseholdResolved
        // false, so the save and note commands stay inert.
        var household = await _householdRepository.GetByCodeAsync(_clientProfile.HouseholdCode);
        if (household is null)
        {
            HouseholdLoadErrorMessage = "Household not found.";
            return;
        }

        var enrollmentResults = await _householdRepository.GetVisitEnrollmentAsync(_clientProfile.HouseholdCode);
        // Primary members sort first, so the first entry in the member list, and the default
        // selection, is the primary member when one exists.
        var membersOrdered = household.Members.OrderByDescending(m => m.IsPrimary).ToList();
        var sortedEnrollment = enrollmentResults.OrderByDescending(x => x.Member.IsPrimary);
        // The household counts as eligible when at least one member's enrollment result is
        // eligible.
        IsEligible = sortedEnrollment.Any(x => x.Result.Eligible);
        EligibilityLabel = IsEligible ? "Eligible" : "Not Eligible";
        // IsEligible and EligibilityLabel are plain auto-properties, so the view only sees their
        // new values through these manual notifications.
        this.RaisePropertyChanged(nameof(IsEligible));
        this.RaisePropertyChanged(nameof(EligibilityLabel));

        // The code shown and saved comes from the loaded record, not from the profile.
        HouseholdCode = household.HouseholdCode.Value;
        HouseholdSize = household.Members.Count;
        IsHouseholdResolved = true;
        // The date uses the invariant yyyy-MM-dd pattern; with no last service the summary stays a
        // single dash.
        LastServiceSummary = household.LastServiceDateLocal is { } last
            ? $"Last service: {last.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}"
            : "—";
        this.RaisePropertyChanged(nameof(LastServiceSummary));

        // Blank display names appear as "(No name)" so each member still has a visible row.
        AvailableMembers = new ObservableCollection<string>(
            membersOrdered.Select(m => string.IsNullOrWhiteSpace(m.DisplayName) ? "(No name)" : m.DisplayName));
        // The first member is preselected, and an empty or null name falls back to the same "(No
        // name)" text the list shows.
        SelectedMemberName = membersOrdered.FirstOrDefault()?.DisplayName is { Length: > 0 } first ? first : "(No name)";
    }
}
