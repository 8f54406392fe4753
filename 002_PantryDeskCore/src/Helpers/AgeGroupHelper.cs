namespace PantryDeskCore.Helpers;

/// <summary>
/// Age bands used by the household table and the statistics: Infant (0-2), Child (2-18),
/// Adult (18-55) and Senior (55+). A lower bound belongs to the band it starts.
/// </summary>
public static class AgeGroupHelper
{
    /// <summary>
    /// Returns "Infant", "Child", "Adult" or "Senior" for the age in whole years on asOf.
    /// </summary>
    public static string GetAgeGroup(DateTime birthday, DateTime asOf)
    {
        var age = asOf.Year - birthday.Year;
        // The birthday has not come yet this year, so one year less has been completed.
        if (asOf.Date < birthday.Date.AddYears(age))
        {
            age--;
        }

        return age switch
        {
            < 2 => "Infant",
            < 18 => "Child",
            < 55 => "Adult",
            _ => "Senior"
        };
    }
}
