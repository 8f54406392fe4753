using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Represents the result of an eligibility check for a client.
/// </summary>
/// <param name="IsEligible">Whether the client is currently eligible.</param>
/// <param name="DisplayText">Human-readable label shown in the UI badge.</param>
/// <param name="LastCompletedEvent">
/// The completed event associated with the result, if any.
/// </param>
public sealed record EligibilityResult(
    bool IsEligible,
    string DisplayText,
    ServiceEvent? LastCompletedEvent)
{
    /// <summary>
    /// True when ineligibility should trigger a manager override prompt before proceeding.
    /// Equivalent to <c>!IsEligible</c>.
    /// </summary>
    public bool RequiresOverridePrompt => !IsEligible;

    /// <summary>
    /// Convenience factory for an eligible result with an optional completed event for context.
    /// </summary>
    public static EligibilityResult Eligible(ServiceEvent? lastCompletedEvent = null) =>
        new(
            IsEligible: true,
            DisplayText: EligibilityService.GetEligibilityDisplayText(isEligible: true),
            LastCompletedEvent: lastCompletedEvent);

    /// <summary>
    /// Convenience factory for an ineligible result with the completed event that triggered it.
    /// </summary>
    public static EligibilityResult NotEligible(ServiceEvent? lastCompletedEvent = null) =>
        new(
            IsEligible: false,
            DisplayText: EligibilityService.GetEligibilityDisplayText(isEligible: false),
            LastCompletedEvent: lastCompletedEvent);
}
