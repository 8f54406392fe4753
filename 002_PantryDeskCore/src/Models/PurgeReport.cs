namespace PantryDeskCore.Models;

/// <summary>
/// The outcome of a data purge run.
/// </summary>
public sealed class PurgeReport
{
    public DateTime RunDateTime { get; set; }
    public int YearsToKeep { get; set; }
    public IReadOnlyList<string> RetainedPeriods { get; set; } = Array.Empty<string>();
    public int HouseholdsPurged { get; set; }
    public int ServiceEventsRemoved { get; set; }
    public int MembersRemoved { get; set; }

    /// <summary>
    /// Household codes of the purged households.
    /// </summary>
    public IReadOnlyList<string> PurgedHouseholdIds { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Returns a copy whose lists are read-only snapshots, so later changes to the lists the
    /// report was built from do not show through.
    /// </summary>
    public PurgeReport ToReadOnly()
    {
        return new PurgeReport
        {
            RunDateTime = RunDateTime,
            YearsToKeep = YearsToKeep,
            RetainedPeriods = RetainedPeriods.ToList().AsReadOnly(),
            HouseholdsPurged = HouseholdsPurged,
            ServiceEventsRemoved = ServiceEventsRemoved,
            MembersRemoved = MembersRemoved,
            PurgedHouseholdIds = PurgedHouseholdIds.ToList().AsReadOnly()
        };
    }
}
