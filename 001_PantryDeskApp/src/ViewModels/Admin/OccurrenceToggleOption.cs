using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

/// <summary>
/// An occurrence toggle button (1st to 5th weekday of the month) in the schedule editor;
/// IsSelected follows the editor's occurrences.
/// </summary>
public sealed class OccurrenceToggleOption : ReactiveObject
{
    private bool _isSelected;

    public OccurrenceToggleOption(int occurrence, string label)
    {
        Occurrence = occurrence;
        Label = label;
    }

    public int Occurrence { get; }

    public string Label { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
