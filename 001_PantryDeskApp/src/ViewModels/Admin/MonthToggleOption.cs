using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

/// <summary>
/// A month toggle button in the schedule editor; IsSelected follows the editor's active months.
/// </summary>
public sealed class MonthToggleOption : ReactiveObject
{
    private bool _isSelected;

    public MonthToggleOption(int month, string label)
    {
        Month = month;
        Label = label;
    }

    /// <summary>Month number, 1-12.</summary>
    public int Month { get; }

    public string Label { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
