/*
 * Builds and saves the state behind a form for creating or editing a household's service event,
 * backed by SQLite connections from a factory. The load methods gather the household, its members,
 * defaults and an eligibility result into a ServiceEventEditorState. The caller changes that
 * record and hands it back to SaveAsync, which validates it, normalizes status and visit type,
 * enforces the monthly-limit override, then inserts or updates the event. Connections are opened
 * per call and disposed before returning, so none is held between calls. The Task-returning
 * methods run synchronously and return completed tasks.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

public sealed class ServiceEventEditorService
{
    /// <summary>
    /// Used for new events, and as the fallback when an edited event has no stored visit type.
    /// </summary>
    private const string DefaultVisitType = "Shop with TEFAP";
    /// <summary>
    /// "Completed" is the status that counts as a visit: it requires a visit type, triggers the
    /// override check, reactivates the household on save and makes an edited event excluded from
    /// its own eligibility check.
    /// </summary>
    private const string DefaultStatus = "Completed";
    /// <summary>
    /// Called once per operation; every caller wraps the result in using, so each connection is
    /// disposed after that operation.
    /// </summary>
    private readonly Func<SqliteConnection> _connectionFactory;

    public ServiceEventEditorService()
        : this(null)
    {
    }

    public ServiceEventEditorService(Func<SqliteConnection>? connectionFactory)
    {
        // A null factory falls back to DatabaseManager.GetConnection, so the parameterless
        // constructor uses the shared database.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;
    }

    public Task<ServiceEventEditorState> LoadForCreateAsync(int householdId, DateOnly eventDate)
    {
        using var connection = _connectionFactory();
        var household = HouseholdRepository.GetById(connection, householdId)
            ?? throw new InvalidOperationException($"Household {householdId} not found.");
        // A null member list fails the Count > 0 test just like an empty one, so both fall through
        // to a direct member query.
        var members = household.Members?.Count > 0
            ? household.Members
            : HouseholdMemberRepository.GetByHouseholdId(connection, household.Id);
        // Midnight of the event date; eligibility is checked against this value.
        var dt = eventDate.ToDateTime(TimeOnly.MinValue);
        var eventType = ResolveDefaultEventType(connection, eventDate);
        var eventStatus = GetDefaultStatusForDate(eventDate);
        // Prefers the primary member, then the first member; with no members the id stays null.
        var scheduledFor = members.FirstOrDefault(m => m.IsPrimary) ?? members.FirstOrDefault();
        // Nothing is saved yet, so no event is excluded from the eligibility count.
        var eligibility = ComputeEligibility(connection, household.Id, dt, null);
        // The default time comes from the current clock, not from the event date.
        var eventTime = TimeOnly.FromDateTime(DateTime.Now);

        var state = new ServiceEventEditorState
        {
            Mode = ServiceEventEditorMode.Create,
            Household = household,
            Members = members,
            ExistingEvent = null,
            EventDate = eventDate,
            EventTime = eventTime,
            EventType = eventType,
            EventStatus = eventStatus,
            VisitType = DefaultVisitType,
            ScheduledForMemberId = scheduledFor?.Id,
            Notes = null,
            ExistingOverrideReason = null,
            Eligibility = eligibility
        };
        return Task.FromResult(state);
    }

    public Task<ServiceEventEditorState> LoadForEditAsync(int serviceEventId)
    {
        using var connection = _connectionFactory();
        var evt = ServiceEventRepository.GetById(connection, serviceEventId)
            ?? throw new InvalidOperationException($"Service event {serviceEventId} not found.");
        var household = HouseholdRepository.GetById(connection, evt.HouseholdId)
            ?? throw new InvalidOperationException($"Household {evt.HouseholdId} not found for event.");
        var members = HouseholdMemberRepository.GetByHouseholdId(connection, household.Id);
        var eventDate = DateOnly.FromDateTime(evt.EventDate);
        // Only a completed event is excluded, so editing it is not counted against its own month.
        var excludeEventId = GetExcludeEventIdForEligibility(ServiceEventEditorMode.Edit, evt);
        var eligibility = ComputeEligibility(connection, household.Id, evt.EventDate, excludeEventId);

        var state = new ServiceEventEditorState
        {
            Mode = ServiceEventEditorMode.Edit,
            Household = household,
            Members = members,
            ExistingEvent = evt,
            EventDate = eventDate,
            EventTime = evt.EventTime,
            EventType = evt.EventType,
            EventStatus = evt.EventStatus,
            VisitType = evt.VisitType ?? DefaultVisitType,
            ScheduledForMemberId = evt.ScheduledForMemberId,
            Notes = evt.Notes,
            ExistingOverrideReason = evt.OverrideReason,
            Eligibility = eligibility
        };
        return Task.FromResult(state);
    }

    public string GetDefaultEventTypeForDate(DateOnly eventDate)
    {
        using var connection = _connectionFactory();
        return ResolveDefaultEventType(connection, eventDate);
    }

    public static string GetDefaultStatusForDate(DateOnly eventDate)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Example: if today is the 10th, an event on the 11th defaults to Scheduled, while the
        // 10th or earlier defaults to Completed.
        return eventDate > today ? "Scheduled" : DefaultStatus;
    }

    public Task<EligibilityResult> CheckEligibilityAsync(int householdId, DateOnly eventDate, int? excludeEventId = null)
    {
        using var connection = _connectionFactory();
        var dt = eventDate.ToDateTime(TimeOnly.MinValue);
        return Task.FromResult(ComputeEligibility(connection, householdId, dt, excludeEventId));
    }

    /// <summary>
    /// When editing a completed event, the eligibility check must not count the event being edited as a completed visit.
    /// </summary>
    public static int? GetExcludeEventIdForEligibility(ServiceEventEditorState state) =>
        GetExcludeEventIdForEligibility(state.Mode, state.ExistingEvent);

    /// <summary>
    /// Recomputes from the database on every call rather than trusting the eligibility stored in
    /// the state.
    /// </summary>
    public bool IsIneligibleMonth(ServiceEventEditorState state)
    {
        using var connection = _connectionFactory();
        var eligibility = ComputeEligibility(
            connection,
            state.Household.Id,
            state.EventDate.ToDateTime(TimeOnly.MinValue),
            GetExcludeEventIdForEligibility(state));
        return !eligibility.IsEligible;
    }

    public bool RequiresOverridePrompt(ServiceEventEditorState state)
    {
        // Returns false without opening a connection when the status is not Completed or the visit
        // type is not counted toward the monthly limit.
        if (state.EventStatus != DefaultStatus || !EligibilityService.VisitTypeCountsTowardMonthlyLimit(state.VisitType))
            return false;
        using var connection = _connectionFactory();
        var eligibility = ComputeEligibility(
            connection,
            state.Household.Id,
            state.EventDate.ToDateTime(TimeOnly.MinValue),
            GetExcludeEventIdForEligibility(state));
        return eligibility.RequiresOverridePrompt;
    }

    public Task<ServiceEvent> SaveAsync(ServiceEventEditorState state, string? overrideReason)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (state.EventType == "Appointment")
        {
            // Only appointments need a member; other event types may save with no member selected.
            if (!state.ScheduledForMemberId.HasValue)
            {
                throw new InvalidOperationException("Please select a household member for the appointment.");
            }
        }

        // A null or empty status is saved as Completed.
        var statusForSave = string.IsNullOrEmpty(state.EventStatus) ? DefaultStatus : state.EventStatus;
        // Any other status clears the visit type, so a Scheduled event is saved with a null visit
        // type.
        var visitTypeForSave = statusForSave == DefaultStatus ? state.VisitType : null;
        if (statusForSave == DefaultStatus && string.IsNullOrEmpty(visitTypeForSave))
        {
            throw new InvalidOperationException("Visit Type is required when status is Completed.");
        }
        // A newly entered reason wins; otherwise the stored reason is kept, so re-saving an
        // already-overridden event does not ask for it again.
        var reasonForSave = !string.IsNullOrEmpty(overrideReason) ? overrideReason : state.ExistingOverrideReason;

        // The override check must see the normalized values, so an empty status is judged as
        // Completed here.
        var saveState = state with { EventStatus = statusForSave, VisitType = visitTypeForSave };

        if (RequiresOverridePrompt(saveState) && string.IsNullOrWhiteSpace(reasonForSave))
        {
            throw new InvalidOperationException("An override reason is required when recording a completed visit that exceeds the monthly limit.");
        }

        // The date is stored at midnight and the time of day goes in its own EventTime field.
        var eventDateTime = state.EventDate.ToDateTime(TimeOnly.MinValue);
        using var connection = _connectionFactory();

        ServiceEvent result;
        if (state.Mode == ServiceEventEditorMode.Create)
        {
            var created = new ServiceEvent
            {
                HouseholdId = state.Household.Id,
                EventType = string.IsNullOrEmpty(state.EventType) ? "PantryDay" : state.EventType,
                EventStatus = statusForSave,
                EventDate = eventDateTime,
                EventTime = state.EventTime,
                VisitType = visitTypeForSave,
                Notes = state.Notes,
                OverrideReason = reasonForSave,
                ScheduledForMemberId = state.ScheduledForMemberId
            };
            result = ServiceEventRepository.Create(connection, created);
        }
        else
        {
            var toUpdate = state.ExistingEvent
                ?? throw new InvalidOperationException("ExistingEvent is required in Edit mode.");
            toUpdate.EventDate = eventDateTime;
            toUpdate.EventTime = state.EventTime;
            // In edit mode an empty event type keeps the stored type instead of replacing it with
            // PantryDay.
            toUpdate.EventType = string.IsNullOrEmpty(state.EventType) ? toUpdate.EventType : state.EventType;
            toUpdate.EventStatus = statusForSave;
            toUpdate.VisitType = visitTypeForSave;
            toUpdate.Notes = state.Notes;
            toUpdate.OverrideReason = reasonForSave;
            toUpdate.ScheduledForMemberId = state.ScheduledForMemberId;
            ServiceEventRepository.Update(connection, toUpdate);
            result = toUpdate;
        }

        if (statusForSave == DefaultStatus)
        {
            // Any completed save, whether create or edit, marks the household active.
            HouseholdRepository.SetIsActive(connection, state.Household.Id, true);
        }

        return Task.FromResult(result);
    }

    private static string ResolveDefaultEventType(SqliteConnection connection, DateOnly eventDate)
    {
        // Calls EnsurePantryDaysForYear for the date's year before the lookup below.
        PantryDayCalendarService.EnsurePantryDaysForYear(connection, eventDate.Year);
        var pantryDay = PantryDayRepository.GetByDate(connection, eventDate.ToDateTime(TimeOnly.MinValue));
        // Only an active pantry day on that date gives PantryDay; a missing or inactive one gives
        // Appointment.
        return pantryDay is { IsActive: true } ? "PantryDay" : "Appointment";
    }

    private static int? GetExcludeEventIdForEligibility(ServiceEventEditorMode mode, ServiceEvent? existingEvent)
    {
        // Create mode, or edit mode without a loaded event, has nothing to exclude.
        if (mode != ServiceEventEditorMode.Edit || existingEvent == null)
            return null;
        // Events that are not completed are not counted as visits, so excluding them would change
        // nothing.
        if (existingEvent.EventStatus != DefaultStatus)
            return null;
        return existingEvent.Id;
    }
    private static EligibilityResult ComputeEligibility(SqliteConnection connection, int householdId, DateTime eventDate, int? excludeEventId)
    {
        // The last completed visit goes into the result whether or not the household is eligible.
        var lastVisit = ServiceEventRepository.GetLastCompletedByHouseholdId(connection, householdId);
        // Excluding by id lets an edited completed visit be checked as if it were not yet
        // recorded.
        var isEligible = excludeEventId.HasValue
            ? EligibilityService.IsEligibleThisMonthExcludingEvent(connection, householdId, eventDate, excludeEventId.Value)
            : EligibilityService.IsEligibleThisMonth(connection, householdId, eventDate);
        if (!isEligible)
            return EligibilityResult.NotEligible(lastVisit);
        return EligibilityResult.Eligible(lastVisit);
    }
}
