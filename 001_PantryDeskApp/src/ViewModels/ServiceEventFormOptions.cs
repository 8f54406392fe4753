namespace PantryDeskApp.ViewModels;

/// <summary>
/// Configuration options for the unified ServiceEvent dialog.
/// Controls workflow-specific behaviors like auto-updates and field visibility.
/// </summary>
public sealed record ServiceEventFormOptions(
    /// <summary>
    /// If true, recomputing eligibility automatically updates EventType based on last completed date.
    /// </summary>
    bool RecomputeEventTypeOnDateChange = true,

    /// <summary>
    /// If true, recomputing eligibility automatically updates Status to Completed when date is filled.
    /// </summary>
    bool RecomputeStatusOnDateChange = true,

    /// <summary>
    /// If true, changing Status to Completed snaps Date to today.
    /// </summary>
    bool EnableStatusToCompletedDateTimeSnap = true,

    /// <summary>
    /// Controls Visit Type field visibility.
    /// </summary>
    VisitTypeVisibilityMode VisitTypeVisibilityMode = VisitTypeVisibilityMode.WhenStatusCompleted,

    /// <summary>
    /// If true, shows/hides eligibility status and next appointment date based on selected guest.
    /// </summary>
    bool ShowEligibilityBanner = true,

    /// <summary>
    /// If true, refreshes the next-appointment banner when the user changes Date.
    /// </summary>
    bool EnableEligibilityRefreshOnDateChange = true,

    /// <summary>
    /// How overrides of eligibility are handled by the dialog.
    /// </summary>
    OverridePolicy OverridePolicy = OverridePolicy.Default
)
{
    /// <summary>
    /// Default generic editor: All options enabled for maximum flexibility.
    /// </summary>
    public static ServiceEventFormOptions GenericEditor { get; } = new(
        RecomputeEventTypeOnDateChange: true,
        RecomputeStatusOnDateChange: true,
        EnableStatusToCompletedDateTimeSnap: true,
        VisitTypeVisibilityMode: VisitTypeVisibilityMode.WhenStatusCompleted,
        ShowEligibilityBanner: true,
        EnableEligibilityRefreshOnDateChange: true,
        OverridePolicy: OverridePolicy.Default
    );

    /// <summary>
    /// Add Appointment Dialog.
    /// </summary>
    public static ServiceEventFormOptions AddAppointment { get; } = new(
        RecomputeEventTypeOnDateChange: true,
        RecomputeStatusOnDateChange: true,
        EnableStatusToCompletedDateTimeSnap: false,  // ← Stays "Scheduled" for today/future
        VisitTypeVisibilityMode: VisitTypeVisibilityMode.Hidden,  // ← Visit Type only for completed visits
        ShowEligibilityBanner: true,
        EnableEligibilityRefreshOnDateChange: true,
        OverridePolicy: OverridePolicy.IncludeScheduledIneligible
    );

    /// <summary>
    /// Complete Appointment Dialog (marking an appointment as completed).
    /// Status change is the intent - Event Type recomputes based on new last visit.
    /// Status transition is the user's explicit action, not something to auto-trigger.
    /// </summary>
    public static ServiceEventFormOptions CompleteAppointment { get; } = new(
        RecomputeEventTypeOnDateChange: true,
        RecomputeStatusOnDateChange: false,  // ← Prevents toggling status back and forth
        EnableStatusToCompletedDateTimeSnap: true,
        VisitTypeVisibilityMode: VisitTypeVisibilityMode.Always,  // ← Can capture T1 vs T2 now
        ShowEligibilityBanner: true,
        EnableEligibilityRefreshOnDateChange: true,
        OverridePolicy: OverridePolicy.Default
    );

    /// <summary>
    /// Guest check-in dialog.
    /// Mark status as Completed immediately (guest is physically present).
    /// Last visit type visible so walk-up traffic can be attributed to T1/T2.
    /// </summary>
    public static ServiceEventFormOptions CheckIn { get; } = new(
        RecomputeEventTypeOnDateChange: true,
        RecomputeStatusOnDateChange: false,
        EnableStatusToCompletedDateTimeSnap: true,  // ← Date already set to today
        VisitTypeVisibilityMode: VisitTypeVisibilityMode.Always,  // ← attribute walk-ups T1 vs T2
        ShowEligibilityBanner: true,
        EnableEligibilityRefreshOnDateChange: true,
        OverridePolicy: OverridePolicy.Default
    );
    
    /// <summary>
    /// Cancel Appointment Dialog (marking an appointment as canceled).
    /// All auto features disabled — user is explicitly setting a terminal status.
    /// Notes field used to record cancellation reason.
    /// </summary>
    public static ServiceEventFormOptions CancelAppointment { get; } = new(
        RecomputeEventTypeOnDateChange: false,   // ← Canceled doesn't affect EventType
        RecomputeStatusOnDateChange: false,   // ← Prevents weird status recomputation
        EnableStatusToCompletedDateTimeSnap: false,  // ← Keep Scheduled date
        VisitTypeVisibilityMode: VisitTypeVisibilityMode.Hidden,
        ShowEligibilityBanner: false,
        EnableEligibilityRefreshOnDateChange: false,
        OverridePolicy: OverridePolicy.Default
    );
}
