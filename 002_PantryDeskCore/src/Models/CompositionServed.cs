namespace PantryDeskCore.Models;

/// <summary>
/// People in the households served in a date range, by age band (see AgeGroupHelper).
/// </summary>
public sealed class CompositionServed
{
    public int Infant { get; set; }
    public int Children { get; set; }
    public int Adult { get; set; }
    public int Senior { get; set; }
}
