namespace PantryDeskApp.ViewModels.Admin;

/// <summary>
/// An occurrence of a weekday within a month (1st to 5th) in a picker.
/// </summary>
public sealed class OccurrenceOption
{
    public OccurrenceOption(int value, string label)
    {
        Value = value;
        Label = label;
    }

    public int Value { get; }

    public string Label { get; }
}
