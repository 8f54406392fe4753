namespace PantryDeskCore.Helpers;

/// <summary>
/// Date ranges offered by the service history filter. The years follow the reporting period
/// start (config reporting_period_start_month/day); the months are calendar months.
/// </summary>
public enum ReportingPeriod
{
    ThisMonth,
    LastMonth,
    ThisYear,
    LastYear,
    /// <summary>The twelve months up to and including today.</summary>
    PastYear
}
