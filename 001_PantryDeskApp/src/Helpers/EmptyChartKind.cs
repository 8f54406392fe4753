namespace PantryDeskApp.Helpers;

/// <summary>
/// Kind of report chart an empty-state caption is written for.
/// </summary>
public enum EmptyChartKind
{
    Pie,
    Bar
}
