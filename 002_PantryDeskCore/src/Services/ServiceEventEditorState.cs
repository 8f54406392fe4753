using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Immutable, fully-resolved state the service event editor renders
/// against. The dialog never re-derives eligibility, household lookup,
/// or event lifecycle from raw inputs — it just paints whatever this
/// record says. Pulled into its own seam so the tricky cases
/// (walk-up-on-top-of-scheduled, VISIT-vs-COVERAGE split, multi-member
/// mixed eligibility) land at the test layer rather than the UI layer.
/// </summary>
public sealed record ServiceEventEditorState
{
    /// <summary>Whether the dialog is creating a new event row or
    /// editing an existing one. Drives eligibility's
    /// <c>excludeEventId</c> argument: in ExistingEvent mode the row
    /// being edited does not count against itself in the raw 30-day /
    /// 7-day checks.</summary>
    public required ServiceEventEditorMode Mode { get; init; }

    /// <summary>Household whose eligibility is being evaluated. Required.</summary>
    public required Household Household { get; init; }

    /// <summary>All household members, including deactivated ones (matches
    /// the dialog's render contract).</summary>
    public IReadOnlyList<HouseholdMember> Members { get; init; } = [];

    /// <summary>For <see cref="ServiceEventEditorMode.ExistingEvent"/>,
    /// the row being edited. Required in that mode; null in NewEvent mode.</summary>
    public ServiceEvent? ExistingEvent { get; init; }

    /// <summary>Calendar date the event applies to (today, backfill, or
    /// future-scheduled). Drives eligibility's backfill / future-event gates.</summary>
    public required DateOnly EventDate { get; init; }

    /// <summary>Wall-clock time the event is logged for. Combined with
    /// <see cref="EventDate"/> when passed to the service as a UTC instant
    /// in the local zone.</summary>
    public required TimeOnly EventTime { get; init; }

    /// <summary>Event type — DateEntry / Serving / Pickup. Drives which
    /// branch of eligibility is applied.</summary>
    public required string EventType { get; init; }

    /// <summary>Lifecycle status. For new events this is derived from the
    /// chosen flow (Walk-up / Schedule); for existing events this reflects
    /// the row's current status unless the operator wants to transition it.</summary>
    public required string EventStatus { get; init; }

    /// <summary>
    /// VISIT or COVERAGE for walk-up Serving events; null otherwise.
    /// VISIT counts the household as having visited today. COVERAGE
    /// satisfies distribution coverage without recording a household
    /// visit and is allowed on top of a Scheduled event.
    /// </summary>
    public string? VisitType { get; init; }

    /// <summary>
    /// For Scheduled events, the specific member the visit is for. The
    /// dialog reads this to pre-pick that member in any member checklist
    /// rather than make the operator pick again. Null for non-scheduled
    /// events.
    /// </summary>
    public int? ScheduledForMemberId { get; init; }

    /// <summary>Notes copied verbatim to the event row. Null when the
    /// operator left the field empty, so rows don't carry empty
    /// string-valued Notes from the editor.</summary>
    public string? Notes { get; init; }

    /// <summary>
    /// Optional. For ExistingEvent mode where the operator carried an
    /// override reason from the prior save (or scanner override path),
    /// pre-fill the dialog from this. Null → empty.
    /// </summary>
    public string? ExistingOverrideReason { get; init; }

    /// <summary>
    /// The eligibility result the dialog renders for this state. Built
    /// up-front so the state can be inspected before deciding whether
    /// to open the dialog.
    /// </summary>
    public required EligibilityResult Eligibility { get; init; }
}
