namespace PantryDeskApp.ViewModels.Admin;

/// <summary>
/// A month in the reporting-period start picker.
/// </summary>
public sealed class MonthOption
{
    public MonthOption(int value, string name)
    {
        Value = value;
        Name = name;
    }

    /// <summary>Month number, 1-12.</summary>
    public int Value { get; }

    public string Name { get; }
}
