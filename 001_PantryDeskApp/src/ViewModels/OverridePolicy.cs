namespace PantryDeskApp.ViewModels;

/// <summary>
/// How the service event dialog asks for an eligibility override; IncludeScheduledIneligible also
/// asks when a scheduled (not completed) visit falls outside the monthly limit.
/// </summary>
public enum OverridePolicy
{
    Default,
    IncludeScheduledIneligible
}
